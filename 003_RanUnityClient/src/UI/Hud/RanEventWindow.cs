/*
 * Builds and runs a tabbed event window with a strip of rate multipliers, a scrollable list of
 * event cards, and a weekly schedule grid. Each card is a set of delegates for status, button,
 * action, host check and schedule. DefineCards creates the cards once, and Redraw evaluates them
 * every second while the window is open, then repaints chips, text and buttons. OnState parses the
 * state frame into rate multipliers, dungeon counts and a table of server switches keyed by id.
 * SwitchOf lets those switches override a card's closed state, weekdays, times, title, blurb
 * numbers and next start. ToggleFromMenu or RunAction creates one static instance on demand, and
 * Handle only forwards frames while that instance exists.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Event hub: server rate multipliers, scheduled wars, PK rules and daily
    /// activities.
    ///
    /// Switches, times and next start times come from the server's state
    /// frame (9821). The times written on the cards are a fallback for when
    /// those fields are missing.
    /// </summary>
    public sealed class RanEventWindow : RanAtlasWindow
    {
        /// <summary>
        /// One row of the switch table from the state frame. OnState creates it from the switch
        /// section with Enabled, Days and Time set, then fills the other fields in place when the
        /// data and timed sections carry the same id. Zero and empty values mean "not given".
        /// </summary>
        private sealed class ServerSwitch
        {
            /// <summary>
            /// OnState always sets this explicitly. When it is false, StatusOf and ActionOf close
            /// the card unless SwitchOffOverridden says otherwise, and TimeOf shows the closed text
            /// instead of a time.
            /// </summary>
            public bool Enabled = true;
            /// <summary>Bit 0 = Sunday.</summary>
            public int Days;
            /// <summary>
            /// Minimum level. Only a positive value overrides the card's DefaultLevel in Fill, and
            /// only a positive value adds a level part in BlurbOf.
            /// </summary>
            public int Level;
            /// <summary>
            /// Round length in minutes. A positive value wins over the card's DefaultDurMin in Fill
            /// and is written out by DurWords.
            /// </summary>
            public int DurationMin;
            /// <summary>
            /// Sign-up lead in minutes. The crosswar status treats the span from StartUnix minus
            /// ReadyMin*60 up to StartUnix as sign-up open.
            /// </summary>
            public int ReadyMin;
            /// <summary>
            /// Per-side cap. A positive value replaces the card's DefaultCap in Fill and adds a cap
            /// part to the tyranny line.
            /// </summary>
            public int MaxPerSide;
            /// <summary>
            /// Raw time text. BlurbOf splits it on spaces and commas to count rounds, and
            /// NextFromTimes parses it as an "HH:mm" list. When empty, TimeOf falls back to the
            /// card's ScheduleTime.
            /// </summary>
            public string Time = string.Empty;
            /// <summary>The server's own name for the event, empty = the card's own.</summary>
            public string Title = string.Empty;
            /// <summary>The server's own note under it, empty = the card's own.</summary>
            public string Text = string.Empty;
            /// <summary>Next instance, Unix UTC seconds, 0 = not given.</summary>
            public long StartUnix;
            /// <summary>How long a window stays open once it starts, seconds.</summary>
            public int DurationSec;
        }

        /// <summary>
        /// A card's behaviour lives in the delegates below, which are evaluated on every redraw.
        /// The UI references are null until BuildCard and BuildSchedule fill them.
        /// </summary>
        private sealed class Card
        {
            public string Id;
            public string Title;
            public string Blurb;
            public Tab Group;
            /// <summary>
            /// When null, StatusOf reports Open with an empty note.
            /// </summary>
            public Func<(Kind Kind, string Note)> Status;
            /// <summary>
            /// When null, BuildCard builds no button and RunAction does nothing and reports
            /// success. ActionOf calls this unconditionally, so every caller checks it first.
            /// </summary>
            public Func<(string Label, Color Face, bool On)> Action;
            public System.Action OnAction;
            /// <summary>
            /// Checked only by the on-screen button. When it returns true, the channel transfer
            /// prompt gets the first chance to handle the press.
            /// </summary>
            public Func<bool> NeedsHost;
            public Func<string> ScheduleTime;
            public Func<int> ScheduleDays;
            /// <summary>
            /// A nonzero value adds a second button that requests results of this kind. It also
            /// moves the main button to the top of the card so both fit.
            /// </summary>
            public byte Latest;
            /// <summary>
            /// Fallback for {dur} in Fill when the switch has no positive DurationMin. Zero makes
            /// {dur} empty.
            /// </summary>
            public int DefaultDurMin;
            public int DefaultLevel;
            public int DefaultCap;
            public Text TitleText;
            public Text RowName;
            public RectTransform Root;
            public Image Accent;
            public Image ChipBack;
            public Image BtnFace;
            public Text Chip;
            public Text StatusText;
            public Text BtnLabel;
            public Text BlurbText;
            public RanHudButton Btn;
            /// <summary>
            /// Design-unit height. BuildCard and LayoutList never use less than Design.CardH.
            /// </summary>
            public float Height = Design.CardH;
            /// <summary>
            /// Above 1, BuildCard wraps the blurb top-aligned inside this many lines. At 1 it stays
            /// a single overflowing line.
            /// </summary>
            public int BodyLines = 1;
            /// <summary>
            /// False keeps the card out of the weekly grid. BuildSchedule counts only the cards
            /// with this set.
            /// </summary>
            public bool InSchedule = true;
        }

        /// <summary>
        /// Layout is in design units, scaled wherever the code multiplies by Scale.
        /// </summary>
        private static class Design
        {
            /// <summary>
            /// Every value here is in design units. Place and the Scale multiplications turn them
            /// into on-screen sizes.
            /// </summary>
            public const float Width = 820f;
            public const float Height = 470f;
            public const float Pad = 12f;
            public const float StripH = 34f;
            public const float TabH = 36f;
            /// <summary>
            /// Minimum card height and the base that Card.Height is compared against.
            /// </summary>
            public const float CardH = 90f;
            public const float CardGap = 8f;
            public const float BtnW = 150f;
            public const float BtnH = 44f;
            public const float AccentW = 5f;
        }

        /// <summary>
        /// The numeric order matches the sort order used by KindOrder: live cards first, closed
        /// cards last.
        /// </summary>
        private enum Kind
        {
            Live = 0,
            Open = 1,
            Upcoming = 2,
            Closed = 3,
        }

        private static class Msg
        {
            /// <summary>
            /// Sent with an empty body whenever the window opens or RunAction refuses an action, so
            /// that a fresh State frame follows.
            /// </summary>
            public const uint Req = 9820u;
            /// <summary>
            /// The only message type Handle accepts. Every other type is left to other handlers.
            /// </summary>
            public const uint State = 9821u;
        }

        /// <summary>
        /// The values index tabFaces, tabLabels and the labels array in BuildContent, so their
        /// order must match, and TabCount must equal the member count. All and Schedule are never
        /// used as a card's Group.
        /// </summary>
        private enum Tab
        {
            All = 0,
            War = 1,
            Pk = 2,
            Daily = 3,
            Schedule = 4,
        }

        /// <summary>
        /// Palette for the panel, cards and strip. CardBack and CardBackAlt alternate by row
        /// position in LayoutList.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.085f, 0.09f, 0.105f, 1f);
        private static readonly Color CardBack = new Color(0.125f, 0.13f, 0.15f, 1f);
        private static readonly Color CardBackAlt = new Color(0.115f, 0.12f, 0.14f, 1f);
        private static readonly Color StripBack = new Color(0.06f, 0.065f, 0.08f, 1f);
        private static readonly Color TabBack = new Color(0.1f, 0.105f, 0.12f, 1f);
        private static readonly Color TabOn = new Color(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color TextDim = new Color(0.62f, 0.64f, 0.68f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color Good = new Color(0.5f, 0.9f, 0.52f);
        /// <summary>
        /// LiveRed, Upcoming and Closed, together with Good, are the accent colours Redraw picks
        /// per Kind. A change between them is what triggers a re-sort.
        /// </summary>
        private static readonly Color LiveRed = new Color(0.98f, 0.4f, 0.36f);
        private static readonly Color Upcoming = new Color(1f, 0.78f, 0.3f);
        private static readonly Color Closed = new Color(0.45f, 0.47f, 0.52f);
        /// <summary>
        /// Button faces returned by card Action delegates. BtnOff is also forced onto any button
        /// whose action is currently off.
        /// </summary>
        private static readonly Color BtnBlue = new Color(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.3f, 1f);
        private static readonly Color BtnGold = new Color(0.62f, 0.48f, 0.16f, 1f);
        private static readonly Color BtnRed = new Color(0.62f, 0.26f, 0.24f, 1f);
        private static readonly Color BtnOff = new Color(0.22f, 0.23f, 0.26f, 1f);

        /// <summary>
        /// Indexed by DateTime.DayOfWeek, so index 0 is Sunday. The local arrays in ScheduleWords
        /// and ShortSchedule start on Monday instead.
        /// </summary>
        private static readonly string[] DayTh = { "อาทิตย์", "จันทร์", "อังคาร", "พุธ", "พฤหัส", "ศุกร์", "เสาร์" };
        private static readonly string[] DayEn = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

        /// <summary>
        /// The single live window. It is set by ToggleFromMenu or RunAction and cleared in
        /// OnDestroy only when the object being destroyed is this one.
        /// </summary>
        private static RanEventWindow instance;

        /// <summary>
        /// Stays false until the first State frame is parsed. Until then the strip clock shows the
        /// loading text instead of the time.
        /// </summary>
        private bool haveState;
        private bool freePkAlways;
        private bool freePkOn;
        /// <summary>
        /// The seconds-left value from the frame, turned into a realtimeSinceStartup deadline on
        /// receipt. The countdown then runs locally between frames.
        /// </summary>
        private float freePkEndsRealtime;
        /// <summary>
        /// Start hour and length in hours, each read from one byte. The card adds them modulo 24 to
        /// get the end hour.
        /// </summary>
        private int freePkStartHour;
        private int freePkTermHours;
        private bool brightOn;
        /// <summary>
        /// Deadline for the Bright Event, also in realtimeSinceStartup. The card turns closed on
        /// its own once this passes.
        /// </summary>
        private float brightEndsRealtime;

        /// <summary>
        /// 1 means no boost. Redraw colours all three rate chips with Good as soon as any of the
        /// three differs from 1.
        /// </summary>
        private float expScale = 1f;
        private float itemScale = 1f;
        private float moneyScale = 1f;
        /// <summary>
        /// Rebuilt on every frame. The dungeon card sums Lives as the remaining count and Remaining
        /// as the total, and counts negative Lives as unlimited entries.
        /// </summary>
        private readonly List<(int DungeonMId, int Remaining, int Lives)> dungeons =
            new List<(int, int, int)>();
        /// <summary>
        /// Cleared and refilled on every State frame. A switch the server stops sending disappears,
        /// and its cards fall back to their own words, days and times.
        /// </summary>
        private readonly Dictionary<string, ServerSwitch> serverSwitches =
            new Dictionary<string, ServerSwitch>();
        /// <summary>Server clock minus ours, seconds. 0 until the first state frame.</summary>
        private long serverSkew;

        /// <summary>
        /// Runs a card's action by id, even when the window was never opened. It returns true when
        /// there is nothing to do (empty id, unknown card, card without Action) or when the action
        /// ran. It returns false when no canvas or window could be made, or when the card's button
        /// is currently off.
        /// </summary>
        public static bool RunAction(string id, bool quiet)
        {
            if (string.IsNullOrEmpty(id))
            {
                return true;
            }
            // The window is created here the same way ToggleFromMenu creates it, on the top-sorted
            // root canvas, so later frames reach OnState.
            if (instance == null)
            {
                Transform parent = FindCanvas();
                if (parent == null)
                {
                    return false;
                }
                instance = Create<RanEventWindow>(parent);
                if (instance == null)
                {
                    return false;
                }
            }
            // The cards may not exist yet if the window content has not been built. Defining them
            // here lets the lookup below find the id.
            if (instance.cards.Count == 0)
            {
                instance.DefineCards();
            }
            Card card = instance.cards.Find(x => x.Id == id);
            if (card == null || card.Action == null)
            {
                return true;
            }
            // A refused action also asks the server for fresh state, so a stale switch is
            // corrected before the next try. The chat line is printed only when quiet is false.
            if (!instance.ActionOf(card).On)
            {
                Send(Msg.Req, Array.Empty<byte>());
                if (!quiet)
                {
                    World.RanChatManager.PrintSystem(Tr.T("กิจกรรมนี้ยังไม่เปิดรับตอนนี้"));
                }
                return false;
            }
            // Runs OnAction directly. Unlike the on-screen button, this path does not consult
            // NeedsHost.
            card.OnAction?.Invoke();
            if (instance.IsOpen)
            {
                instance.Redraw();
            }
            return true;
        }

        private const int TabCount = 5;
        /// <summary>
        /// The selected tab. LayoutList filters cards by it, and Redraw repaints only the grid when
        /// it is Schedule.
        /// </summary>
        private Tab tab = Tab.All;

        protected override string Title { get { return Tr.T("กิจกรรม"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.88f; } }

        /// <summary>
        /// Null until BuildContent runs. Redraw uses ratesExp as its "already built" check.
        /// </summary>
        private UnityEngine.UI.Text ratesExp;
        private UnityEngine.UI.Text ratesItem;
        private UnityEngine.UI.Text ratesMoney;
        private UnityEngine.UI.Text clockText;
        private RectTransform listViewport;
        private RectTransform listContent;
        private RectTransform scheduleRoot;
        private ScrollRect scroll;
        /// <summary>
        /// Declaration order in DefineCards is also the tie-break order in the list sort and the
        /// row order in the schedule grid.
        /// </summary>
        private readonly List<Card> cards = new List<Card>();
        private readonly Image[] tabFaces = new Image[TabCount];
        private readonly Text[] tabLabels = new Text[TabCount];
        /// <summary>
        /// Filled once by BuildSchedule. RedrawSchedule only rewrites these texts and never adds
        /// rows.
        /// </summary>
        private readonly List<(Card Card, Text[] Cells, Text Time)> scheduleRows =
            new List<(Card, Text[], Text)>();
        /// <summary>
        /// Realtime moment of the next allowed redraw. It keeps Update at one Redraw per second.
        /// </summary>
        private float nextTick;

        // Server switch id. Most cards share their id with the switch, so
        // only the odd ones out need remapping.
        private static string SwitchIdOf(string cardId)
        {
            // Maps a card id to a switch id. For example, the "clubwar" card reads the
            // "clubbattle" switch, while the "clubwar_eroom" card reads the "clubwar" switch. Any
            // code that queries serverSwitches directly must use the switch id, not the card id.
            switch (cardId)
            {
                case "tyranny": return "schoolwar";
                case "clubwar_eroom": return "clubwar";
                case "clubwar": return "clubbattle";
                default: return cardId;
            }
        }

        private ServerSwitch SwitchOf(Card c)
        {
            // Returns null when the last frame carried no row for this card's switch. Every caller
            // treats null as "use the card's own values".
            return serverSwitches.TryGetValue(SwitchIdOf(c.Id), out ServerSwitch ss) ? ss : null;
        }

        // Last Survivor carries its own enabled flag; while that is on, a
        // switched-off server row does not close the card.
        private static bool SwitchOffOverridden(Card c)
        {
            // Used by StatusOf and ActionOf only. TimeOf still shows the closed text for this card
            // when its switch is off.
            return c.Id == "lastsurvivor" && World.RanLastSurvivorClient.Enabled;
        }

        /// <summary>
        /// A disabled switch wins over the card's own Status delegate, unless SwitchOffOverridden
        /// applies. A card without Status reads as Open with an empty note.
        /// </summary>
        private (Kind Kind, string Note) StatusOf(Card c)
        {
            ServerSwitch ss = SwitchOf(c);
            if (ss != null && !ss.Enabled && !SwitchOffOverridden(c))
            {
                return (Kind.Closed, Tr.T("ปิดชั่วคราวโดยทีมงาน"));
            }
            return c.Status != null ? c.Status() : (Kind.Open, string.Empty);
        }

        /// <summary>
        /// A disabled switch keeps the card's own label but forces BtnOff and On = false. Both
        /// RunAction and the button handler check On before acting.
        /// </summary>
        private (string Label, Color Face, bool On) ActionOf(Card c)
        {
            (string Label, Color Face, bool On) a = c.Action();
            ServerSwitch ss = SwitchOf(c);
            if (ss != null && !ss.Enabled && !SwitchOffOverridden(c))
            {
                return (a.Label, BtnOff, false);
            }
            return a;
        }

        /// <summary>The server's weekday mask, else the card's own.</summary>
        private int DaysOf(Card c)
        {
            // A server mask of 0 means "not given", so the card's ScheduleDays is used. A card
            // without ScheduleDays yields 0, which shows no days.
            ServerSwitch ss = SwitchOf(c);
            // The server mask has Sunday at bit 0. Shifting right and moving the Sunday bit to bit
            // 6 gives the Monday-first order used by the cards and grid columns. For example, 0x41
            // (Sunday and Saturday) becomes 0x20 | 0x40 = 0x60, which is Saturday and Sunday
            // counted from Monday.
            if (ss != null && ss.Days != 0)
            {
                // Rotated so that bit 0 is Monday.
                return ((ss.Days >> 1) | ((ss.Days & 1) << 6)) & 0x7F;
            }
            return c.ScheduleDays != null ? c.ScheduleDays() : 0;
        }

        /// <summary>
        /// Produces day words plus TimeOf. For example, mask 0x15 sets bits 0, 2 and 4, giving the
        /// Mon/Wed/Fri words followed by the time. Trim removes the extra space when either part is
        /// empty.
        /// </summary>
        private string ScheduleWords(Card c)
        {
            int days = DaysOf(c);
            string[] th = { "จันทร์", "อังคาร", "พุธ", "พฤหัส", "ศุกร์", "เสาร์", "อาทิตย์" };
            string[] en = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            string dayText;
            // All seven bits set collapses to the single "every day" word instead of seven joined
            // names.
            if ((days & 0x7F) == 0x7F)
            {
                dayText = Tr.Pick("ทุกวัน", "Daily");
            }
            else
            {
                List<string> held = new List<string>();
                for (int i = 0; i < 7; i++)
                {
                    if ((days & (1 << i)) != 0)
                    {
                        held.Add(Tr.Pick(th[i], en[i]));
                    }
                }
                dayText = string.Join("/", held);
            }
            string time = TimeOf(c);
            return (dayText + " " + time).Trim();
        }

        /// <summary>
        /// The server's own note wins; otherwise the card's copy with its
        /// placeholders filled in.
        /// </summary>
        private string BlurbOf(Card c)
        {
            ServerSwitch ss = SwitchOf(c);
            // The server's text also goes through Fill, so it may carry the same {sched} {dur}
            // {lv} {cap} placeholders as card copy.
            if (ss != null && ss.Text.Length > 0)
            {
                return Fill(c, Tr.Server(ss.Text));
            }
            // Cross-server war: one side per server, three pillars. Its line
            // is its own rather than the school war's.
            if (c.Id == "crosswar" && ss != null)
            {
                // The built crosswar line is used only when at least one number is positive. With
                // Level 200, DurationMin 45 and ReadyMin 15, four parts are joined by " · ". With
                // all three at zero, the card's fixed copy stays.
                if (ss.Level > 0 || ss.DurationMin > 0 || ss.ReadyMin > 0)
                {
                    List<string> parts = new List<string>();
                    parts.Add(Tr.Pick(
                        "ชินจูกุ vs ฮาราจูกุ · ตีเสา 3 บ้าน ฝั่งละเซิร์ฟ (เซิร์ฟเดียวกันทุกสถาบันเป็นพวกเดียวกัน)",
                        "Shinjuku vs Harajuku · 3-pillar war, one side per server (every school on a server fights together)"));
                    if (ss.Level > 0) parts.Add(Tr.F("Lv.{0}+", ss.Level));
                    if (ss.DurationMin > 0) parts.Add(Tr.F("รอบละ {0} นาที", ss.DurationMin));
                    if (ss.ReadyMin > 0) parts.Add(Tr.F("เปิดสมัคร {0} นาทีก่อนเริ่ม", ss.ReadyMin));
                    return string.Join(" · ", parts);
                }
            }
            // The switch's numbers win over the card's own, and with nothing
            // in the switch at all the card's own words stay.
            if (c.Id == "tyranny")
            {
                ss = SwitchOf(c);
                // The round count is the number of time tokens. For example, "00:00 13:00 15:00"
                // adds a "3 per day" part. Each number part appears only when positive.
                if (ss != null && (ss.Level > 0 || ss.DurationMin > 0 || ss.Time.Length > 0))
                {
                    List<string> parts = new List<string>();
                    parts.Add(Tr.T("ตีเสา 3 บ้าน ระหว่างสถาบัน"));
                    if (ss.Level > 0) parts.Add(Tr.F("Lv.{0}+", ss.Level));
                    string[] times = ss.Time.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (times.Length > 0) parts.Add(Tr.F("{0} รอบ/วัน", times.Length));
                    if (ss.DurationMin > 0) parts.Add(Tr.F("รอบละ {0} นาที", ss.DurationMin));
                    if (ss.ReadyMin > 0) parts.Add(Tr.F("เปิดสมัคร {0} นาทีก่อนเริ่ม", ss.ReadyMin));
                    if (ss.MaxPerSide > 0) parts.Add(Tr.F("สถาบันละไม่เกิน {0} คน", ss.MaxPerSide));
                    return string.Join(" · ", parts);
                }
            }
            // A card without copy gets an empty blurb, not null.
            return c.Blurb != null ? Fill(c, c.Blurb) : string.Empty;
        }

        /// <summary>
        /// {sched} {dur} {lv} {cap} in card copy resolve against the server
        /// switch at the moment the card is drawn, falling back to the card's
        /// own defaults.
        /// </summary>
        private string Fill(Card c, string text)
        {
            // Text without any '{' skips every lookup and is returned as is. Null comes back as an
            // empty string.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
            {
                return text ?? string.Empty;
            }
            ServerSwitch ss = SwitchOf(c);
            // A positive server value wins; otherwise the card default is used. For CDM with no
            // switch row this gives dur 60, which DurWords turns into "1 hour", lv 4 and cap 8. A
            // default of 0 still writes "0" for {lv} and {cap}.
            int dur = ss != null && ss.DurationMin > 0 ? ss.DurationMin : c.DefaultDurMin;
            int lv = ss != null && ss.Level > 0 ? ss.Level : c.DefaultLevel;
            int cap = ss != null && ss.MaxPerSide > 0 ? ss.MaxPerSide : c.DefaultCap;
            // {sched} goes through ScheduleWords and TimeOf, so a disabled switch puts the closed
            // text into the blurb too.
            return text
                .Replace("{sched}", ScheduleWords(c))
                .Replace("{dur}", DurWords(dur))
                .Replace("{lv}", lv.ToString())
                .Replace("{cap}", cap.ToString());
        }

        /// <summary>
        /// Zero or negative gives an empty string. Whole hours are written as hours, otherwise
        /// minutes: 60 → "1 hour", 120 → "2 hours", 45 → "45 min", 90 → "90 min".
        /// </summary>
        private static string DurWords(int minutes)
        {
            if (minutes <= 0)
            {
                return string.Empty;
            }
            if (minutes % 60 == 0)
            {
                int h = minutes / 60;
                return Tr.Pick(h + " ชม.", h + (h == 1 ? " hour" : " hours"));
            }
            return Tr.Pick(minutes + " นาที", minutes + " min");
        }

        /// <summary>
        /// A non-empty server title replaces the card's title. Redraw and RedrawSchedule both call
        /// this so that labels follow a later frame.
        /// </summary>
        private string TitleOf(Card c)
        {
            ServerSwitch ss = SwitchOf(c);
            return ss != null && ss.Title.Length > 0 ? Tr.Server(ss.Title) : c.Title;
        }

        /// <summary>
        /// Device UTC shifted by the skew from the last frame. With no skew received it is simply
        /// the device clock, so every "next start" comparison here uses this one clock.
        /// </summary>
        private long ServerNowUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + serverSkew;
        }

        /// <summary>Thailand is UTC+7 year round, so no time zone table is needed.</summary>
        private static DateTime ThaiOf(long unix)
        {
            // Adds a fixed seven hours to UTC. The result is a DateTime whose date and hour are
            // read directly as wall time.
            return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.AddHours(7);
        }

        /// <summary>Next real instance, 0 when the server has not sent one.</summary>
        private long NextStartOf(string cardId)
        {
            // Takes a card id. It returns 0 when the switch is missing, disabled, or its start is
            // not in the future, so a round that has already started reads as 0 here.
            ServerSwitch ss = serverSwitches.TryGetValue(SwitchIdOf(cardId), out ServerSwitch x) ? x : null;
            if (ss == null || !ss.Enabled || ss.StartUnix <= ServerNowUnix())
            {
                return 0;
            }
            return ss.StartUnix;
        }

        /// <summary>
        /// Formats a future start in three ways: today, tomorrow, or a later weekday with its date.
        /// </summary>
        private string WhenText(long startUnix)
        {
            long now = ServerNowUnix();
            // Clamped at 0, so a start that has just passed shows a zero countdown rather than a
            // negative one.
            int left = (int)Math.Max(0, startUnix - now);
            DateTime thai = ThaiOf(startUnix);
            DateTime today = ThaiOf(now).Date;
            string clock = thai.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // For example, now 10:00 and a start at 13:30 the same day give left = 12600 s, which
            // ClockSec writes as "3:30:00" after the "13:30" clock.
            if (thai.Date == today)
            {
                return Tr.F("{0:HH:mm} (อีก {1})", thai, ClockSec(left));
            }
            if (thai.Date == today.AddDays(1))
            {
                return Tr.Pick("พรุ่งนี้ ", "Tomorrow ") + Tr.F("{0:HH:mm} (อีก {1})", thai, ClockSec(left));
            }
            // Farther days are named by weekday and date, with the day count
            // after them.
            int wd = (int)thai.DayOfWeek;
            // The day count is whole days, truncated: 2.9 days left shows as 2.
            return Tr.Pick(DayTh[wd], DayEn[wd]) + " " +
                   thai.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture) +
                   " " + clock +
                   string.Format(Tr.Pick(" (อีก {0} วัน)", " (in {0} days)"), left / 86400);
        }

        /// <summary>
        /// Next daily start time after now from a "HH:mm HH:mm" list, 0 when the
        /// list is empty or unreadable.
        /// </summary>
        private long NextFromTimes(string times)
        {
            // An empty or null list gives 0, and callers treat 0 as "no start known".
            if (string.IsNullOrEmpty(times))
            {
                return 0;
            }
            long now = ServerNowUnix();
            DateTime thai = ThaiOf(now);
            long next = 0;
            // Accepts spaces, commas and semicolons as separators, so "13:00,15:00" and "13:00
            // 15:00" parse the same.
            foreach (string part in times.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] hm = part.Split(':');
                int h, m;
                // Tokens that are not exactly hour:minute within 0-23 and 0-59 are skipped, for
                // example "24:00" or "9". A list with no valid token returns 0.
                if (hm.Length != 2 || !int.TryParse(hm[0], out h) || !int.TryParse(hm[1], out m) ||
                    h < 0 || h > 23 || m < 0 || m > 59)
                {
                    continue;
                }
                // Each time is placed on today's UTC+7 date. A time at or before now moves to
                // tomorrow. For example, at 14:20 the list "13:00 15:00" gives 13:00 tomorrow and
                // 15:00 today, and 15:00 today is kept.
                DateTime candidate = thai.Date.AddHours(h).AddMinutes(m);
                if (candidate <= thai)
                {
                    candidate = candidate.AddDays(1);
                }
                // Adds the offset to server now rather than building a new timestamp, so the
                // result stays in the same clock as ServerNowUnix. In the example above it is now
                // + 2400.
                long unix = now + (long)(candidate - thai).TotalSeconds;
                // 0 doubles as "nothing found yet", so the smallest later candidate wins.
                if (next == 0 || unix < next)
                {
                    next = unix;
                }
            }
            return next;
        }

        /// <summary>Compact schedule: abbreviated weekdays plus the time.</summary>
        private string ShortSchedule(string cardId)
        {
            // An unknown id gives an empty string. The lookup goes by card id, not switch id.
            Card c = cards.Find(x => x.Id == cardId);
            if (c == null)
            {
                return string.Empty;
            }
            int days = DaysOf(c);
            // Uses shorter Thai day abbreviations than ScheduleWords; the English names are the
            // same. Both read the Monday-first mask from DaysOf.
            string[] th = { "จ.", "อ.", "พ.", "พฤ.", "ศ.", "ส.", "อา." };
            string[] en = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            List<string> held = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                if ((days & (1 << i)) != 0)
                {
                    held.Add(Tr.Pick(th[i], en[i]));
                }
            }
            // A full week collapses to the "every day" word exactly as in ScheduleWords.
            string dayText = (days & 0x7F) == 0x7F ? Tr.Pick("ทุกวัน", "Daily") : string.Join("/", held);
            return (dayText + " " + TimeOf(c)).Trim();
        }

        private string ScheduleWordsFor(string cardId)
        {
            Card c = cards.Find(x => x.Id == cardId);
            return c != null ? ScheduleWords(c) : string.Empty;
        }

        /// <summary>
        /// Priority order: the closed text when the switch is disabled, then the server's time
        /// text, then the card's own time. Newlines in the card's time become two spaces so the
        /// text stays on one line.
        /// </summary>
        private string TimeOf(Card c)
        {
            ServerSwitch ss = SwitchOf(c);
            if (ss != null && !ss.Enabled)
            {
                return Tr.T("ปิดชั่วคราว");
            }
            if (ss != null && ss.Time.Length > 0)
            {
                return Tr.Server(ss.Time);
            }
            return c.ScheduleTime != null ? c.ScheduleTime().Replace("\n", "  ") : string.Empty;
        }


        /// <summary>
        /// Reuses the current window's parent when one exists. Otherwise it picks the root canvas
        /// with the highest sortingOrder. On a tie the first canvas found is kept, because the
        /// comparison is strict. It returns null when there is no root canvas.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null)
            {
                return instance.transform.parent;
            }
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas candidate in canvases)
            {
                if (candidate == null || !candidate.isRootCanvas)
                {
                    continue;
                }
                if (best == null || candidate.sortingOrder > best.sortingOrder)
                {
                    best = candidate;
                }
            }
            return best != null ? best.transform : null;
        }

        /// <summary>From the Add-ons dock.</summary>
        public static void ToggleFromMenu()
        {
            // Without a canvas nothing is created, and the menu press has no effect.
            Transform parent = FindCanvas();
            if (parent == null)
            {
                return;
            }
            if (instance == null)
            {
                instance = Create<RanEventWindow>(parent);
            }
            if (instance == null)
            {
                return;
            }
            // Toggle decides open or closed. State and the Last Survivor info are requested only
            // on opening, and a redraw follows at once so the loading text appears immediately.
            instance.Toggle();
            if (instance.IsOpen)
            {
                Send(Msg.Req, Array.Empty<byte>());
                // Ask Last Survivor for its state too, so its card line is
                // already right when the window shows.
                World.RanLastSurvivorClient.RequestState();
                instance.Redraw();
            }
        }

        /// <summary>
        /// Clears the static only when the destroyed object is the live window, so destroying any
        /// other instance leaves it in place.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Returns true for every State frame, even when no window exists. In that case the frame
        /// is consumed and its data is not kept, and the next open requests state again.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != Msg.State)
            {
                return false;
            }
            if (instance != null)
            {
                instance.OnState(p);
            }
            return true;
        }

        /// <summary>
        /// The frame holds a fixed 25-byte header, then optional sections in order: dungeons,
        /// switches, switch numbers, and server clock with timed entries. A section is read only
        /// while bytes remain.
        /// </summary>
        private void OnState(byte[] p)
        {
            // The header is three floats (12 bytes), two flags (2), an int (4), two bytes (2), a
            // flag (1) and an int (4), for 25 bytes. A shorter frame is ignored and the previous
            // state kept.
            if (p == null || p.Length < 25)
            {
                return;
            }
            expScale = BitConverter.ToSingle(p, 0);
            itemScale = BitConverter.ToSingle(p, 4);
            moneyScale = BitConverter.ToSingle(p, 8);
            freePkAlways = p[12] != 0;
            freePkOn = p[13] != 0;
            // Seconds left in the free PK window, added to the current realtime to make a local
            // deadline.
            int ends = BitConverter.ToInt32(p, 14);
            freePkEndsRealtime = Time.realtimeSinceStartup + ends;
            freePkStartHour = p[18];
            freePkTermHours = p[19];
            brightOn = p[20] != 0;
            brightEndsRealtime = Time.realtimeSinceStartup + BitConverter.ToInt32(p, 21);
            // Each section starts with a one-byte count that is read only if a byte remains, so a
            // frame that ends early leaves the later collections empty.
            dungeons.Clear();
            int offset = 25;
            int dungeonCount = offset < p.Length ? p[offset++] : 0;
            // Each dungeon entry is three 32-bit ints (12 bytes). The loop stops when a full entry
            // no longer fits, dropping a partial tail.
            for (int i = 0; i < dungeonCount && offset + 12 <= p.Length; i++, offset += 12)
            {
                dungeons.Add((BitConverter.ToInt32(p, offset), BitConverter.ToInt32(p, offset + 4),
                    BitConverter.ToInt32(p, offset + 8)));
            }
            // A switch entry is a length-prefixed id, an enabled byte, a weekday byte, and a
            // length-prefixed time string.
            serverSwitches.Clear();
            int switchCount = offset < p.Length ? p[offset++] : 0;
            for (int i = 0; i < switchCount && offset < p.Length; i++)
            {
                string id = ReadStr(p, offset, out offset);
                // Both flag bytes must fit. Otherwise parsing of switches stops, and later
                // sections read on from this position.
                if (offset + 2 > p.Length)
                {
                    break;
                }
                ServerSwitch ssw = new ServerSwitch { Enabled = p[offset++] != 0, Days = p[offset++] };
                ssw.Time = ReadStr(p, offset, out offset);
                // An empty id is skipped. A repeated id overwrites the earlier row, so the last
                // one wins.
                if (id.Length > 0)
                {
                    serverSwitches[id] = ssw;
                }
            }

            // Level, duration, sign-up lead and per-side cap set on the
            // server switch, overriding the cards' own fallback defaults.
            int dataCount = offset < p.Length ? p[offset++] : 0;
            // Each entry is a length-prefixed id and four 32-bit ints: level, duration, sign-up
            // lead and cap. The values land only on switches already read above, so this section
            // must come after the switch section.
            for (int i = 0; i < dataCount && offset < p.Length; i++)
            {
                string id = ReadStr(p, offset, out offset);
                if (offset + 16 > p.Length)
                {
                    break;
                }
                int level = BitConverter.ToInt32(p, offset);
                int duration = BitConverter.ToInt32(p, offset + 4);
                int ready = BitConverter.ToInt32(p, offset + 8);
                int cap = BitConverter.ToInt32(p, offset + 12);
                offset += 16;
                // An id with no switch row still reaches the Last Survivor and school war
                // forwarding below.
                if (serverSwitches.TryGetValue(id, out ServerSwitch def))
                {
                    def.Level = level;
                    def.DurationMin = duration;
                    def.ReadyMin = ready;
                    def.MaxPerSide = cap;
                }
                // Forwarded with every value, including zeros.
                if (id == "lastsurvivor")
                {
                    World.RanLastSurvivorClient.SetCardInfo(level, duration, ready, cap);
                }
                // School War's level gate and size cap are also checked by the
                // war client itself, so the server's values are handed to it.
                if (id == "schoolwar")
                {
                    // Only positive values are forwarded, so a zero leaves the war client's
                    // previous value unchanged.
                    if (level > 0)
                    {
                        World.RanCtfWarClient.ServerLevel = level;
                    }
                    if (duration > 0)
                    {
                        World.RanCtfWarClient.ServerDurationMin = duration;
                    }
                    if (cap > 0)
                    {
                        World.RanCtfWarClient.ServerMaxPerSchool = cap;
                    }
                }
            }

            // Next instance times, so the cards agree with the server's clock.
            // UTC on the wire; zero = not carried.
            if (offset + 9 <= p.Length)
            {
                // The server's current Unix time. A frame that ends before this section leaves
                // serverSkew as it was, while every start time stays 0 because the switches were
                // just rebuilt.
                long now = BitConverter.ToInt64(p, offset);
                offset += 8;
                // For example, a server time of 1000100 against a device time of 1000000 gives
                // skew 100, and ServerNowUnix then adds 100 seconds.
                serverSkew = now > 0 ? now - DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
                // Each timed entry is a length-prefixed id, an 8-byte start, a 4-byte duration in
                // seconds, then two length-prefixed strings for the title and the text.
                int timedCount = p[offset++];
                for (int i = 0; i < timedCount && offset < p.Length; i++)
                {
                    string id = ReadStr(p, offset, out offset);
                    // The start and duration need 12 bytes. If they do not fit, this section
                    // stops.
                    if (offset + 12 > p.Length)
                    {
                        break;
                    }
                    long start = BitConverter.ToInt64(p, offset);
                    int duration = BitConverter.ToInt32(p, offset + 8);
                    offset += 12;
                    string title = ReadStr(p, offset, out offset);
                    string text = ReadStr(p, offset, out offset);
                    // Entries for unknown switches are read past and discarded, keeping the offset
                    // in step.
                    if (serverSwitches.TryGetValue(id, out ServerSwitch ss))
                    {
                        ss.StartUnix = start;
                        ss.DurationSec = duration;
                        ss.Title = title;
                        ss.Text = text;
                    }
                }
            }
            // Rebuilding and redrawing happen only while the window is open. A closed window just
            // keeps the data for the next open.
            haveState = true;
            if (IsOpen)
            {
                // Builds UI for any card that has no Root yet, then re-sorts, because new state
                // may have moved cards between Kind groups.
                RebuildList();
                Redraw();
            }
        }

        /// <summary>
        /// Does nothing when there is no network manager, so requests made before a connection are
        /// lost.
        /// </summary>
        private static void Send(uint type, byte[] body)
        {
            if (NetworkManager.Instance == null)
            {
                return;
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>
        /// Clears first so the list always holds one set of cards. New Card objects have no Root
        /// until RebuildList builds them.
        /// </summary>
        private void DefineCards()
        {
            cards.Clear();
            // School war card. Latest adds the results button, and Height 112 leaves room for it
            // under the main button.
            cards.Add(new Card
            {
                Id = "tyranny",
                Group = Tab.War,
                Title = Tr.T("School War (สงครามสถาบัน)"),
                Latest = RanWarResultWindow.KindSchoolWar, Height = 112f,
                Blurb = Tr.T("ตีเสา 3 บ้าน ระหว่างสถาบัน · Lv.200+ · 8 รอบ/วัน ทุก 3 ชม. (x:15) · รอบละ 45 นาที"),
                Status = TyrannyStatus,
                Action = () =>
                {
                    // The button depends on the war state: Ready offers sign-up or cancel, Start
                    // offers entry (or sign-up and entry), and any other state is off.
                    var s = World.RanCtfWarClient.State;
                    if (s == World.RanCtfWarClient.CtfState.Ready)
                    {
                        return World.RanCtfWarClient.Joined
                            ? (Tr.T("ยกเลิกสมัคร"), BtnRed, true)
                            : (Tr.T("สมัครเข้าร่วม"), BtnGreen, true);
                    }
                    if (s == World.RanCtfWarClient.CtfState.Start)
                    {
                        // A character already standing on the war map has
                        // nothing left to enter, so the button says so.
                        if (Network.GameSession.MapId == 222)
                        {
                            return (Tr.T("อยู่ในสนาม"), BtnOff, false);
                        }
                        return World.RanCtfWarClient.Joined
                            ? (Tr.T("เข้าสนาม"), BtnGreen, true)
                            : (Tr.T("สมัคร + เข้าสนาม"), BtnGreen, true);
                    }
                    return (Tr.T("ยังไม่เปิดรับ"), BtnOff, false);
                },
                OnAction = () =>
                {
                    // join is false only when Ready and already joined, which is exactly the case
                    // where the button shows cancel.
                    bool join = World.RanCtfWarClient.State != World.RanCtfWarClient.CtfState.Ready ||
                                !World.RanCtfWarClient.Joined;
                    // If WorldNet has no instance, the press sends nothing.
                    World.WorldNet.Instance?.SendCtfJoin(join);
                },
                // Entering is what needs the host channel; cancelling a
                // sign-up never asks.
                NeedsHost = () =>
                    (World.RanCtfWarClient.State != World.RanCtfWarClient.CtfState.Ready ||
                     !World.RanCtfWarClient.Joined) &&
                    Network.GameSession.MapId != 222,
                ScheduleTime = () => "00:00 13:00 15:00 17:00 19:05 22:05",
                ScheduleDays = () => 127,
            });
            // Cross-server war card. Its Status reads the "crosswar" switch directly rather than
            // through SwitchOf.
            cards.Add(new Card
            {
                Id = "crosswar",
                Group = Tab.War,
                Title = Tr.T("ไฟฟ้าข้ามเซิร์ฟ"),
                // One side is one server: every school on a server is the
                // same team.
                Blurb = Tr.T(
                    "ชินจูกุ vs ฮาราจูกุ · ตีเสา 3 บ้าน ฝั่งละเซิร์ฟ (เซิร์ฟเดียวกันทุกสถาบันเป็นพวกเดียวกัน) · Lv.200+ · รอบละ 45 นาที · เปิดสมัคร 15 นาทีก่อนเริ่ม"),
                Status = () =>
                {
                    // Being in the war wins over every time check.
                    if (World.RanXWarClient.InWar)
                    {
                        return (Kind.Live, Tr.T("อยู่ในสนาม"));
                    }
                    ServerSwitch ss = serverSwitches.TryGetValue("crosswar", out ServerSwitch cw) ? cw : null;
                    if (ss == null)
                    {
                        // With no switch row at all, the note is fixed text and not computed.
                        return (Kind.Upcoming, Tr.T("อ. พฤ. ศ. อา. 20:00"));
                    }
                    long now = ServerNowUnix();
                    // Running between StartUnix and StartUnix + DurationSec. For example, with
                    // DurationSec 2700 and now 600 s after start, 2100 s are left, shown as
                    // "35:00".
                    if (ss.StartUnix > 0 && now >= ss.StartUnix && now < ss.StartUnix + ss.DurationSec)
                    {
                        return (Kind.Open, Tr.Pick("กำลังดำเนิน · เหลือ ", "Running · ") + ClockSec((int)(ss.StartUnix + ss.DurationSec - now)));
                    }
                    if (ss.StartUnix > now)
                    {
                        // With ReadyMin 15 and a start at 20:00, from 19:45 the card reads sign-up
                        // open with a countdown to the start.
                        int lead = ss.ReadyMin;
                        // Within the sign-up lead before the start the card
                        // says sign-up is open instead of "next round".
                        if (lead > 0 && now >= ss.StartUnix - lead * 60L)
                        {
                            return (Kind.Open, Tr.Pick("เปิดสมัครแล้ว · เริ่มใน ", "Sign-up open · starts in ") + ClockSec((int)(ss.StartUnix - now)));
                        }
                        return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", WhenText(ss.StartUnix)));
                    }
                    // Reached when there is no start or the last window is over, and falls back to
                    // the schedule words.
                    return (Kind.Upcoming, ScheduleWordsFor("crosswar"));
                },
                Action = () =>
                    World.RanXWarClient.InWar
                        ? (Tr.T("อยู่ในสนาม"), BtnOff, false)
                        : (Tr.T("เข้าร่วม"), BtnGreen, true),
                OnAction = World.RanXWarClient.SendJoin,
                ScheduleTime = () => "20:00",
                ScheduleDays = () => 0x5A, // Tue, Thu, Fri, Sun
            });
            // Last Survivor card. {lv} uses DefaultLevel 250 only when the switch carries no
            // positive level.
            cards.Add(new Card
            {
                Id = "lastsurvivor",
                Group = Tab.War,
                Title = Tr.T("ศึกผู้รอดคนสุดท้าย"),
                // The server's level wins over the fallback.
                Blurb = Tr.Pick(
                    "ตีได้ทุกคน ท็อปของกลุ่มผ่านรอบจนเหลือแชมป์ · {sched} · Lv.{lv}+",
                    "Free-for-all, group tops advance to one champion · {sched} · Lv.{lv}+"),
                DefaultLevel = 250,
                Status = () =>
                {
                    // Maps level 0 to Live, 1 to Open, 2 to Upcoming, and anything else to Closed.
                    var (level, line) = RanLastSurvivorWindow.StatusLine();
                    Kind kind = level == 0 ? Kind.Live : level == 1 ? Kind.Open : level == 2 ? Kind.Upcoming : Kind.Closed;
                    return (kind, line);
                },
                Action = () =>
                {
                    // The button is always on. Level 2 is gold, level 1 green, and anything else
                    // blue.
                    var (label, level) = RanLastSurvivorWindow.CardButton();
                    return (label, level == 2 ? BtnGold : level == 1 ? BtnGreen : BtnBlue, true);
                },
                OnAction = () =>
                {
                    // Close this window first, then open the event's own.
                    Hide();
                    // The event's own window takes over after this one hides.
                    RanLastSurvivorWindow.Open();
                },
                ScheduleTime = () => "20:00",
                ScheduleDays = () => 0x60, // Saturday 20 + Sunday 40
            });
            // Free PK card, with no Action and so no button. The end hour wraps modulo 24: start
            // 22 and term 4 give "22:00 - 02:00".
            cards.Add(new Card
            {
                Id = "freepk",
                Group = Tab.Pk,
                Title = Tr.T("สงครามสำนัก (PK เสรี)"),
                Blurb = Tr.T("คนละสำนักตีกันได้ทันทีโดยไม่ต้องเปิดโหมด PK · ฆ่าคนละสำนักช่วงนี้ไม่เสียค่าความสว่าง"),
                Status = () => freePkAlways
                    ? (Kind.Live, Tr.T("เปิดตลอดเวลา"))
                    : freePkOn
                        ? (Kind.Live, Tr.F("กำลังดำเนิน · เหลือ {0}", Clock(freePkEndsRealtime)))
                        : (Kind.Upcoming, Tr.F("ทุกวัน {0:00}:00 - {1:00}:00", freePkStartHour, (freePkStartHour + freePkTermHours) % 24)),
                Action = null,
                ScheduleTime = () => freePkAlways ? Tr.T("ตลอดเวลา") : $"{freePkStartHour:00}:00 - {(freePkStartHour + freePkTermHours) % 24:00}:00",
                ScheduleDays = () => 0x7F,
            });
            // Flag battle card. Queueing is open at all times, so it never reads as Upcoming or
            // Closed.
            cards.Add(new Card
            {
                Id = "ctf",
                Group = Tab.War,
                Title = Tr.T("ชิงธงระหว่างสำนัก"),
                Blurb = Tr.T("แดง vs น้ำเงิน แย่งธงเข้าฐาน · เข้าคิวได้ตลอด เริ่มเมื่อครบคน"),
                Status = () =>
                {
                    // The battle note shows both scores and the seconds left.
                    if (World.RanCtfClient.InBattle)
                    {
                        return (Kind.Live, Tr.F("กำลังแข่ง · แดง {0} : น้ำเงิน {1} · เหลือ {2}",
                            World.RanCtfClient.RedScore, World.RanCtfClient.BlueScore,
                            ClockSec((int)World.RanCtfClient.SecondsLeft)));
                    }
                    if (World.RanCtfClient.InQueue)
                    {
                        // Shows a start countdown when QueueSecondsToStart is 0 or more. Otherwise
                        // it shows how many players are missing, min minus count floored at 0: for
                        // example, min 10 and count 7 give 3.
                        return (Kind.Open, Tr.F("อยู่ในคิว {0}/{1}", World.RanCtfClient.QueueCount,
                                World.RanCtfClient.QueueMaxPlayers) +
                            (World.RanCtfClient.QueueSecondsToStart >= 0
                                ? Tr.F(" · เริ่มใน {0} วิ", World.RanCtfClient.QueueSecondsToStart)
                                : Tr.F(" · รออีก {0} คน", Mathf.Max(0, World.RanCtfClient.QueueMinPlayers -
                                    World.RanCtfClient.QueueCount))));
                    }
                    return (Kind.Open, Tr.F("เข้าคิวได้ตลอด · เริ่มเมื่อครบ {0} คน (สูงสุด {1})",
                        World.RanCtfClient.QueueMinPlayers, World.RanCtfClient.QueueMaxPlayers));
                },
                Action = () => World.RanCtfClient.InBattle
                    ? (Tr.T("ออกจากสนาม"), BtnRed, true)
                    : World.RanCtfClient.InQueue
                        ? (Tr.T("ออกจากคิว"), BtnRed, true)
                        : (Tr.T("เข้าคิว"), BtnBlue, true),
                OnAction = () =>
                {
                    // Leaving a running battle goes through the confirmation dialog. Queue join
                    // and leave go straight through ToggleQueue.
                    if (World.RanCtfClient.InBattle)
                    {
                        AskLeaveWar(Tr.T("ชิงธงระหว่างสำนัก"),
                            World.RanCtfClient.RequestExit);
                        return;
                    }
                    World.RanCtfClient.ToggleQueue();
                },
                // Only joining the queue needs the host channel; leaving the
                // queue or the battle does not.
                NeedsHost = () =>
                    !World.RanCtfClient.InBattle && !World.RanCtfClient.InQueue,
                ScheduleTime = () => Tr.T("เข้าคิวได้ตลอด"),
                ScheduleDays = () => 0x7F,
            });
            // Island card. {sched} in its blurb resolves through ScheduleWords, which reads the
            // "cti" switch or the card's Saturday mask 0x20 and 21:00.
            cards.Add(new Card
            {
                Id = "cti",
                Group = Tab.War,
                Title = Tr.T("ยึดเกาะ (Capture Island)"),
                // The schedule comes from the server switch, else the card's
                // own Saturday 21:00.
                Blurb = Tr.Pick(
                    "สามประเทศแย่งยึดเครื่องจักรบนเกาะ · {sched}",
                    "Three nations fight over the island's machines · {sched}"),
                Status = () =>
                {
                    // Phase 2 inside the battle shows the results text instead of the countdown.
                    if (World.RanCtiClient.InBattle)
                    {
                        return (Kind.Live, World.RanCtiClient.Phase == 2
                            ? Tr.T("ประกาศผลแล้ว")
                            : Tr.F("กำลังแข่ง · ฝ่าย {0} · เหลือ {1}",
                                World.RanCtiClient.MyCountryName,
                                ClockSec((int)World.RanCtiClient.SecondsLeft)));
                    }
                    // Any non-zero phase outside the battle means the field is open to join.
                    if (World.RanCtiClient.Phase != 0)
                    {
                        return (Kind.Open, Tr.T("เปิดสนามแล้ว · เข้าร่วมได้เลย"));
                    }
                    // The next window carried on the switch row, else the
                    // switch's schedule words when that row made it through.
                    long next = NextStartOf("cti");
                    if (next > 0)
                    {
                        return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", WhenText(next)));
                    }
                    // A switch row without a future start still shows the switch's schedule words
                    // rather than the fixed Saturday text.
                    if (serverSwitches.ContainsKey("cti"))
                    {
                        return (Kind.Upcoming, ScheduleWordsFor("cti"));
                    }
                    // No server data at all: the next Saturday 21:00.
                    return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", NextSaturday21()));
                },
                Action = () => World.RanCtiClient.InBattle
                    ? (Tr.T("ออกจากเกาะ"), BtnRed, true)
                    : World.RanCtiClient.Phase != 0
                        ? (Tr.T("เข้าร่วม"), BtnGreen, true)
                        : serverSwitches.ContainsKey("cti")
                            ? (Tr.Pick("เปิด ", "Opens ") + ShortSchedule("cti"), BtnOff, false)
                            : (Tr.T("เปิดวันเสาร์ 21:00"), BtnOff, false),
                OnAction = () =>
                {
                    // Leaving mid-battle asks for confirmation first; joining is a direct request.
                    if (World.RanCtiClient.InBattle)
                    {
                        AskLeaveWar(Tr.T("ยึดเกาะ"), World.RanCtiClient.RequestExit);
                        return;
                    }
                    World.RanCtiClient.RequestJoin();
                },
                // Leaving an island fight needs no host channel.
                NeedsHost = () => !World.RanCtiClient.InBattle,
                ScheduleTime = () => "21:00",
                ScheduleDays = () => 0x20,
            });
            // Computer-room war card. Its switch is "clubwar" through SwitchIdOf. Latest adds the
            // results button, and Height 112 fits it.
            cards.Add(new Card
            {
                Id = "clubwar_eroom",
                Group = Tab.War,
                Title = Tr.T("Club War (ยึดห้องคอม)"),
                Latest = RanWarResultWindow.KindClubWar, Height = 112f,
                Blurb = Tr.Pick(
                    "กิลยึดห้องคอม 4 แห่ง เก็บภาษีร้านค้าในเขต · {sched} รอบละ {dur} · รับรองที่เครื่องด้วยแผ่น CD 60 วิ",
                    "Clubs seize 4 computer rooms and tax the shops in them · {sched}, {dur} · certify at the computer with a CD for 60 s"),
                DefaultDurMin = 60,
                Status = () =>
                {
                    // The first battling room supplies the time left, and the loop below counts
                    // all battling rooms.
                    World.RanClubWarClient.Room live = World.RanClubWarClient.Rooms.Find(r => r.Battle);
                    if (live != null)
                    {
                        int battling = 0;
                        foreach (World.RanClubWarClient.Room r in World.RanClubWarClient.Rooms)
                        {
                            if (r.Battle)
                            {
                                battling++;
                            }
                        }
                        return (Kind.Live, Tr.F("กำลังศึก {0} ห้อง · เหลือ {1}", battling,
                            ClockSec(Mathf.CeilToInt(live.RemainNow))));
                    }
                    long next = World.RanClubWarClient.NextStartUnix();
                    if (next > 0)
                    {
                        // Converts the client's next start to the device's local time zone for the
                        // "ddd HH:mm" text.
                        DateTime thai = DateTimeOffset.FromUnixTimeSeconds(next).ToLocalTime().DateTime;
                        return (Kind.Upcoming, Tr.F("รอบถัดไป {0:ddd HH:mm}", thai));
                    }
                    long sw = NextStartOf("clubwar_eroom");
                    if (sw > 0)
                    {
                        return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", WhenText(sw)));
                    }
                    // Checks the switch id "clubwar", which is what SwitchIdOf maps this card to.
                    // Loading text shows until either source has data.
                    return (Kind.Upcoming, World.RanClubWarClient.HaveState || serverSwitches.ContainsKey("clubwar")
                        ? ScheduleWordsFor("clubwar_eroom")
                        : Tr.T("กำลังโหลด..."));
                },
                Action = () => (Tr.T("ดูห้อง / ไปห้องรอ"), BtnBlue, true),
                OnAction = () =>
                {
                    // The parent is taken before Hide so the club war window opens on the same
                    // canvas.
                    Transform anchor = transform.parent;
                    Hide();
                    RanClubWarWindow.Toggle(anchor);
                },
                ScheduleTime = () => "21:00",
                ScheduleDays = () => 0x15, // Mon, Wed, Fri
            });
            // CDM card. DefaultDurMin 60, DefaultLevel 4 and DefaultCap 8 fill {dur}, {lv} and
            // {cap} when the switch has no positive values.
            cards.Add(new Card
            {
                Id = "cdm",
                Group = Tab.War,
                Title = "Club Death Match (CDM)",
                // The time, level gate and cap on the card are fallbacks for
                // the server switch.
                Blurb = Tr.Pick(
                    "คลับ vs คลับ vs คลับ ในสนามเดียว นับฆ่าเป็นคะแนนคลับ · {sched} รอบละ {dur} · คลับระดับ {lv}+ สูงสุด {cap} คน/คลับ · รางวัลตามอันดับ",
                    "Club vs club vs club in one arena, kills score for the club · {sched}, {dur} · club level {lv}+, up to {cap} per club · ranked rewards"),
                DefaultDurMin = 60, DefaultLevel = 4, DefaultCap = 8,
                Status = () =>
                {
                    // State 2 is shown as live with time left and rank, 1 as open, 3 and 4 as
                    // finished, and anything else falls through to the next-start chain.
                    switch (World.RanCdmClient.State)
                    {
                        case 2:
                            return (Kind.Live, Tr.F("กำลังแข่ง · เหลือ {0}",
                                ClockSec(Mathf.CeilToInt(World.RanCdmClient.RemainNow))) +
                                (World.RanCdmClient.MyRank > 0 ? Tr.F(" · คลับเรา อันดับ {0}", World.RanCdmClient.MyRank) : string.Empty));
                        case 1:
                            return (Kind.Open, Tr.T("สนามเปิดแล้ว เข้าได้เลย · เริ่มใน 10 นาที"));
                        case 3:
                        case 4:
                            return (Kind.Live, Tr.T("จบรอบ · กำลังแจกรางวัล"));
                        default:
                            // Order: the client's own next start, then the switch's next start,
                            // then the switch's schedule words, then fixed text once the client
                            // has state.
                            if (World.RanCdmClient.NextStartUnix > 0)
                            {
                                DateTime nt = DateTimeOffset.FromUnixTimeSeconds(World.RanCdmClient.NextStartUnix).ToLocalTime().DateTime;
                                return (Kind.Upcoming, Tr.F("รอบถัดไป {0:ddd HH:mm}", nt));
                            }
                            long next = NextStartOf("cdm");
                            if (next > 0)
                            {
                                return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", WhenText(next)));
                            }
                            // With a server switch, show the schedule it sets.
                            if (serverSwitches.ContainsKey("cdm"))
                            {
                                return (Kind.Upcoming, ScheduleWordsFor("cdm"));
                            }
                            return (Kind.Upcoming, World.RanCdmClient.HaveState ? Tr.T("จันทร์ 18:00") : Tr.T("กำลังโหลด..."));
                    }
                },
                Action = () => World.RanCdmClient.OnArena
                    ? (Tr.T("ออกจากสนาม"), BtnRed, true)
                    : World.RanCdmClient.State is 1 or 2
                        ? (Tr.T("ไปหน้าสนาม"), BtnGreen, true)
                        : (Tr.T("ไปหน้าสนาม"), BtnBlue, true),
                OnAction = () =>
                {
                    // On the arena the button leaves after confirmation; anywhere else it asks to
                    // go.
                    if (World.RanCdmClient.OnArena)
                    {
                        AskLeaveWar("Club Death Match", () => World.RanCdmClient.RequestLeave());
                        return;
                    }
                    World.RanCdmClient.RequestGo();
                },
                ScheduleTime = () => "18:00",
                ScheduleDays = () => 0x01,
            });
            // Club battle card. Its switch id is "clubbattle" through SwitchIdOf, while the
            // "clubwar" id belongs to the computer-room card.
            cards.Add(new Card
            {
                Id = "clubwar",
                Group = Tab.War,
                Title = Tr.T("ศึกกิล (Club Battle)"),
                // The card's button opens the club window, where battles are
                // declared.
                Blurb = Tr.T("ประกาศศึกกิลต่อกิล นับสังหารตามเวลาที่ตกลง · สงบศึก/ยอมแพ้ได้"),
                Status = () =>
                {
                    if (World.RanClubBattleClient.InBattle)
                    {
                        // The first war supplies the headline, and any further wars are appended
                        // as a count. The time left uses device UTC, and the countdown is shown
                        // only when positive.
                        World.RanClubBattleClient.War war = World.RanClubBattleClient.Wars[0];
                        long left = war.EndsAtUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        return (Kind.Live, Tr.F("กำลังรบกับ {0} · ฆ่า {1} / ตาย {2}", war.Name,
                            war.MyKills, war.MyDeaths) +
                            (left > 0 ? Tr.F(" · เหลือ {0}", ClockSec((int)left)) : string.Empty) +
                            (World.RanClubBattleClient.Wars.Count > 1
                                ? Tr.F(" (+{0} ศึก)", World.RanClubBattleClient.Wars.Count - 1)
                                : string.Empty));
                    }
                    return (Kind.Open, Tr.T("ประกาศศึกได้ตลอดจากหน้ากิล (หัวหน้ากิล)"));
                },
                Action = () => (World.RanClubBattleClient.InBattle
                    ? Tr.T("เปิดหน้ากิล") : Tr.T("หน้ากิล"), BtnBlue, true),
                OnAction = () =>
                {
                    Transform anchor = transform.parent;
                    Hide();
                    RanClubWindow.Toggle(anchor);
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });

            // Daily login card. Before any info arrives it invites a tap; once today is counted it
            // reads Closed with the running total.
            cards.Add(new Card
            {
                Id = "attend",
                Group = Tab.Daily,
                Title = Tr.Pick("ล็อกอินรายวัน", "Daily Login"),
                Blurb = Tr.Pick(
                    "ออนไลน์ครบ 60 นาทีต่อวัน (เลเวล 270+) สะสมครบ 7 / 15 / 30 วัน รับของรางวัลทางจดหมาย",
                    "Stay online 60 minutes a day (Lv.270+): rewards by mail at 7 / 15 / 30 days"),
                Status = () => !World.RanDailyLoginClient.HasInfo
                    ? (Kind.Open, Tr.Pick("แตะเพื่อดูยอดสะสม", "Tap to see your progress"))
                    : World.RanDailyLoginClient.TodayCounted
                        ? (Kind.Closed, string.Format(Tr.Pick("วันนี้นับแล้ว · สะสม {0}/{1} วัน", "Today counted · {0}/{1} days"),
                            World.RanDailyLoginClient.Days, World.RanDailyLoginClient.MaxDays))
                        : (Kind.Open, string.Format(Tr.Pick("สะสม {0}/{1} วัน", "{0}/{1} days"),
                            World.RanDailyLoginClient.Days, World.RanDailyLoginClient.MaxDays)),
                Action = () => (Tr.Pick("เปิดดู", "Open"), BtnGreen, true),
                OnAction = () =>
                {
                    // The parent is taken before Hide, as with the other cards that open another
                    // window.
                    Transform parent = transform.parent;
                    Hide();
                    RanDailyLoginWindow.Toggle(parent);
                },
                ScheduleTime = () => Tr.T("ทั้งวัน"),
                ScheduleDays = () => 0x7F,
            });
            // Odd-even game card. It is always open and hands off to its own window.
            cards.Add(new Card
            {
                Id = "oddeven",
                Group = Tab.Daily,
                Title = Tr.T("ทายคี่คู่"),
                Blurb = Tr.T("เดิมพันเงินทายคี่-คู่ ชนะติดต่อกันรับของรางวัลขั้นสูง"),
                Status = () => (Kind.Open, Tr.T("เปิดตลอด")),
                Action = () => (Tr.T("เล่น"), BtnGold, true),
                OnAction = () =>
                {
                    Hide();
                    RanOddEvenWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("เปิดตลอด"),
                ScheduleDays = () => 0x7F,
            });
            // Dungeon card. Status comes from the dungeons list parsed in OnState.
            cards.Add(new Card
            {
                Id = "dungeon",
                Group = Tab.Daily,
                Title = Tr.T("ดันเจี้ยนอีเวนต์"),
                Blurb = Tr.T("ฮับดันเจี้ยน: Forbidden Tower, Outer Wall, Pyramid, ... · สิทธิ์รีเซ็ต 05:00"),
                Status = () =>
                {
                    // An empty list, whether never sent or sent with count 0, reads as open with a
                    // hint.
                    if (dungeons.Count == 0)
                    {
                        return (Kind.Open, Tr.T("เข้าได้จากฮับดันเจี้ยน"));
                    }
                    int remaining = 0;
                    int total = 0;
                    int unlimited = 0;
                    // Negative lives count as unlimited. Otherwise lives add to remaining and the
                    // second field adds to total. For example, (_,3,2) and (_,1,-1) give remaining
                    // 2, total 3 and one unlimited, which reads as Open. Remaining 0 with no
                    // unlimited entries reads as Closed.
                    foreach ((int _, int rem, int lives) in dungeons)
                    {
                        if (lives < 0)
                        {
                            unlimited++;
                            continue;
                        }
                        remaining += Mathf.Max(0, lives);
                        total += rem;
                    }
                    string note = Tr.F("สิทธิ์วันนี้เหลือ {0}/{1}", remaining, total);
                    if (unlimited > 0)
                    {
                        note += Tr.F(" · ไม่จำกัด {0} แห่ง", unlimited);
                    }
                    return ((remaining > 0 || unlimited > 0) ? Kind.Open : Kind.Closed, note);
                },
                Action = () => (Tr.T("เปิดฮับ"), BtnBlue, true),
                OnAction = () =>
                {
                    Hide();
                    RanDungeonHubWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ทั้งวัน (รีเซ็ต 05:00)"),
                ScheduleDays = () => 0x7F,
            });
            // Boss timer card. It is always open and only opens its window.
            cards.Add(new Card
            {
                Id = "boss",
                Group = Tab.Daily,
                Title = Tr.T("บอสประจำแมพ"),
                Blurb = Tr.T("ดูว่าบอสตัวไหนอยู่/ตาย และอีกกี่นาทีเกิดใหม่ ทุกแมพ"),
                Status = () => (Kind.Open, Tr.T("ตารางเกิดบอสแบบสด")),
                Action = () => (Tr.T("ดูบอส"), BtnBlue, true),
                OnAction = () =>
                {
                    Hide();
                    RanBossInfoWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });
            // Activity card. Its note shows the count of all activity entries.
            cards.Add(new Card
            {
                Id = "activity",
                Group = Tab.Daily,
                Title = Tr.T("สมุดกิจกรรม (Activity)"),
                Blurb = Tr.T("สะสมความสำเร็จ: เลเวล, ล่ามอน, สำรวจแมพ, ใช้ไอเทม, เควส · รับตรา/รางวัล"),
                Status = () => (Kind.Open, Tr.F("รายการทั้งหมด {0}", World.RanActivityClient.All.Count)),
                Action = () => (Tr.T("เปิดสมุด"), BtnGold, true),
                OnAction = () =>
                {
                    Hide();
                    RanActivityWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });
            // Bonus card with no button. Inactive reads as Closed, and the level range is shown
            // only when a maximum level is known.
            cards.Add(new Card
            {
                Id = "bonus",
                Group = Tab.Daily,
                Title = Tr.T("Bonus Time (EXP x เลเวลจำกัด)"),
                Blurb = Tr.T("เกจโบนัสสำหรับตัวละครในช่วงเลเวลที่กำหนด เต็มแล้วเปิดช่วง Buster"),
                Status = () =>
                {
                    if (!World.RanEventClient.BonusActive)
                    {
                        return (Kind.Closed, World.RanEventClient.BonusMaxLevel > 0
                            ? Tr.F("สำหรับ Lv.{0}-{1} · ยังไม่เข้าเงื่อนไข", World.RanEventClient.BonusMinLevel,
                                World.RanEventClient.BonusMaxLevel)
                            : Tr.T("ยังไม่เปิด"));
                    }
                    // Both live notes count down through BonusLeft, which keeps ticking between
                    // server updates.
                    return (Kind.Live, World.RanEventClient.BusterRunning
                        ? Tr.F("Buster! EXP x{0:0.#} ดรอป x{1:0.#} · เหลือ {2}", World.RanEventClient.BonusExpGain,
                            World.RanEventClient.BonusItemGain, ClockSec(BonusLeft()))
                        : Tr.F("กำลังสะสมเกจ · เหลือ {0}", ClockSec(BonusLeft())));
                },
                Action = null,
                ScheduleTime = () => Tr.T("ตามเลเวล"),
                ScheduleDays = () => 0x7F,
            });
            // Bright Event card. It needs both the flag and an unexpired deadline, so it closes on
            // its own when the countdown ends. Mask 0 leaves its grid row with no days marked.
            cards.Add(new Card
            {
                Id = "bright",
                Group = Tab.Pk,
                Title = "Bright Event",
                Blurb = Tr.T("ช่วงที่ใครตีใครก็ได้ทุกสำนัก ตายไม่เสีย EXP ไม่ทำของหล่น · GM เปิดเป็นครั้งคราว"),
                Status = () => brightOn && Time.realtimeSinceStartup < brightEndsRealtime
                    ? (Kind.Live, Tr.F("PK ไม่มีบทลงโทษ · เหลือ {0}", Clock(brightEndsRealtime)))
                    : (Kind.Closed, Tr.T("ยังไม่เปิด")),
                Action = null,
                ScheduleTime = () => Tr.T("GM เปิด"),
                ScheduleDays = () => 0,
            });
            // Appended last, so within the same Kind they sort after the event cards.
            DefinePkGuideCards();
        }

        /// <summary>
        /// Live PK guide cards. Each one reads the player's current map and
        /// PK state at draw time, so the card describes the zone the player
        /// is actually standing in.
        /// </summary>
        private void DefinePkGuideCards()
        {
            // PK mode guide. InSchedule false keeps it out of the grid, and its Height fits seven
            // wrapped lines.
            cards.Add(new Card
            {
                Id = "pkmode",
                Group = Tab.Pk,
                Title = Tr.T("โหมด PK - เปิดยังไง ตีใครได้บ้าง"),
                Blurb = Tr.T(
                    "เปิด/ปิดที่ปุ่ม PK บนหน้าจอ (โผล่เฉพาะแมพที่เป็นเขต PK) หรือปุ่มขวามือนี้\n" +
                    "· เขต PK มี 95 แมพจาก 189 แมพ โรงเรียน/เมืองเป็นเขตปลอดภัย ตีกันไม่ได้\n" +
                    "· ตีคนปาร์ตี้เดียวกันไม่ได้ และตีคนเลเวลต่ำกว่า 20 ไม่ได้\n" +
                    "· ช่วง PK เสรีหรือชาแนล PK คนละสำนักตีได้เลย ไม่ต้องเปิดโหมด\n" +
                    "· เพิ่งเข้าเกม เปลี่ยนแมพ หรือเพิ่งฟื้น ปลอดภัย 10 วินาที ตีกันไม่ได้\n" +
                    "· เปลี่ยนแมพหรือตาย โหมด PK ปิดเองทุกครั้ง ต้องกดเปิดใหม่"),
                BodyLines = 7, Height = 239f, InSchedule = false,
                Status = () =>
                {
                    // Checks in order: peace zone, non-PK map, PK mode on, PK channel, school free
                    // PK, then the plain PK-zone default.
                    int map = Network.GameSession.MapId;
                    if (World.RanMapCatalog.IsPeaceZone(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้เป็นเขตปลอดภัย · ตีผู้เล่นด้วยกันไม่ได้"));
                    }
                    if (!World.RanPvpClient.IsPkZone(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้ไม่ใช่เขต PK · ตีผู้เล่นด้วยกันไม่ได้"));
                    }
                    if (World.RanPvpClient.PkMode)
                    {
                        return (Kind.Live, Tr.T("โหมด PK เปิดอยู่ · แตะผู้เล่นคนอื่นเพื่อเข้าตีได้เลย"));
                    }
                    if (Network.GameSession.ChannelPk)
                    {
                        return (Kind.Open, Tr.T("ชาแนลนี้เป็น PK เสรี · คนละสำนักตีได้ทันที"));
                    }
                    if (World.RanPvpClient.SchoolFreePk)
                    {
                        return (Kind.Open, Tr.T("ตอนนี้ PK เสรีเปิดอยู่ · คนละสำนักตีได้ทันที"));
                    }
                    return (Kind.Open, Tr.T("แมพนี้เป็นเขต PK · กดปุ่มขวามือเพื่อเปิดโหมด"));
                },
                Action = () =>
                {
                    // The button is off on exactly the two map cases that make the status Closed.
                    // Otherwise it toggles PkMode through SendPkMode.
                    int map = Network.GameSession.MapId;
                    if (World.RanMapCatalog.IsPeaceZone(map) || !World.RanPvpClient.IsPkZone(map))
                    {
                        return (Tr.T("แมพนี้เปิดไม่ได้"), BtnOff, false);
                    }
                    return World.RanPvpClient.PkMode
                        ? (Tr.T("ปิดโหมด PK"), BtnRed, true)
                        : (Tr.T("เปิดโหมด PK"), BtnGreen, true);
                },
                OnAction = () => World.RanPvpClient.SendPkMode(!World.RanPvpClient.PkMode),
            });
            // Bright points guide. Its status band comes from the player's current BrightPoint.
            cards.Add(new Card
            {
                Id = "pkbright",
                Group = Tab.Pk,
                Title = Tr.T("ค่าความสว่าง (Bright) และบทลงโทษของคนฆ่า"),
                Blurb = Tr.T(
                    "เริ่มตีก่อน -1 แต้ม ฆ่าได้ -9 แต้ม (สูงสุด 0 ต่ำสุด -3000) · แต้มติดลบคืนเอง +1 ทุก 20 นาที\n" +
                    "· พอเริ่มตี ทั้งคู่ติดสถานะศัตรูกัน 60 วินาที ตีกันได้โดยไม่เสียแต้มเพิ่ม ตาย/เปลี่ยนแมพล้างสถานะ\n" +
                    "· แต้มติดลบแล้วตายจะเสีย EXP หนักขึ้นตามขั้น: -1..-20 = 120%, -21..-80 = 140%, -81..-160 = 180%, -161..-300 = 240%, ต่ำกว่านั้น 350%\n" +
                    "· ต่ำกว่า -20 = เป็นผู้ร้าย ชื่อเปลี่ยนสีให้ทุกคนเห็น (Bad/Killer/Crazy/Mad) ตายบนแมพที่ของหล่นได้จะทำของที่สวมอยู่หล่น 1-3 ชิ้น โอกาส 20-50% ตามขั้น (ช่วง PK เสรีบวกอีก 5%)\n" +
                    "· คนสะอาดถูกผู้เล่นฆ่าไม่เสีย EXP · ฆ่าผู้ร้ายไม่ถูกหักแต้ม แถมได้แต้ม Living\n" +
                    "· ฆ่าคนละสำนักช่วง PK เสรี, ในชาแนล PK, ในศึกตามตาราง และช่วง Bright Event ไม่ถูกหักแต้มเลย"),
                BodyLines = 9, Height = 287f, InSchedule = false,
                Status = () =>
                {
                    // 0 or above is clean, -1 to -20 is the mild band, and anything lower gets a
                    // tier name from PkTierName.
                    int bright = World.RanPvpClient.BrightPoint;
                    if (bright >= 0)
                    {
                        return (Kind.Open, Tr.F("ค่าความสว่างของคุณ {0} · สะอาด ไม่ติดบทลงโทษ", bright));
                    }
                    if (bright >= -20)
                    {
                        return (Kind.Upcoming, Tr.F("ค่าความสว่างของคุณ {0} · ยังไม่ถึงขั้นผู้ร้าย แต่ตายแล้วเสีย EXP 120%", bright));
                    }
                    return (Kind.Live, Tr.F("ค่าความสว่างของคุณ {0} · เป็นผู้ร้ายขั้น {1}", bright, PkTierName(bright)));
                },
                Action = null,
            });
            // Duel guide. The sparring check runs before the peace-zone check, so a peace-zone
            // sparring map still reads as open.
            cards.Add(new Card
            {
                Id = "pkduel",
                Group = Tab.Pk,
                Title = Tr.T("ท้าดวลตัวต่อตัว (Duel)"),
                Blurb = Tr.T(
                    "แตะตัวผู้เล่นคนอื่นบนจอ แล้วเลือก \"ท้าดวล\" ในเมนูที่เด้งขึ้น (มี \"ดวลปาร์ตี้\" กับ \"ดวลสโมสร\" ด้วย)\n" +
                    "· ดวลได้บนแมพสนามประลอง 120 จาก 189 แมพ ห้ามในเขตปลอดภัย ห้องคอม Club War และสนาม CDM\n" +
                    "· ขี่พาหนะอยู่ หรืออยู่ปาร์ตี้เดียวกัน ท้าไม่ได้ · ปิดรับคำท้าได้ที่หน้าตั้งค่า\n" +
                    "· นับถอยหลังแล้วสู้ในวงรัศมี 140 ก้าว ออกนอกวงถือว่าแพ้ · ยอมแพ้เองได้ · ครบ 30 นาทีถือว่าเสมอ\n" +
                    "· แพ้ไม่ใช่ตายจริง ไม่เสีย EXP ไม่ทำของหล่น จบแล้วเลือดเต็มทั้งคู่ ลุกเองใน 2.5 วินาที\n" +
                    "· คู่เดิมดวลติดกันได้ 3 ครั้ง เว้น 20 วินาทีต่อครั้ง ครบแล้วพัก 5 นาที\n" +
                    "· ดวลปาร์ตี้ที่เป็นคนละสำนักล้วน ฝ่ายละ 4 คนขึ้นไป = ศึกสำนัก มีกระดานคะแนนขึ้นให้ดู"),
                BodyLines = 9, Height = 287f, InSchedule = false,
                Status = () =>
                {
                    // A non-zero DuelPartner means a duel is running and overrides the map checks.
                    if (World.RanPvpClient.DuelPartner != 0)
                    {
                        return (Kind.Live, Tr.F("กำลังดวลกับ {0}", World.RanPvpClient.DuelPartnerName));
                    }
                    int map = Network.GameSession.MapId;
                    if (!World.RanPvpClient.IsSparringMap(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้ไม่ใช่สนามประลอง · ท้าดวลไม่ได้"));
                    }
                    if (World.RanMapCatalog.IsPeaceZone(map))
                    {
                        return (Kind.Open, Tr.T("แมพนี้ท้าดวลได้ · เป็นเขตปลอดภัย ตีได้เฉพาะคู่ประลองเท่านั้น"));
                    }
                    return (Kind.Open, Tr.T("แมพนี้ท้าดวลได้ · แตะที่ตัวคู่ต่อสู้เพื่อท้า"));
                },
                Action = null,
            });
        }

        /// <summary>
        /// Bands: -20 and above Normal, -21 to -80 Bad, -81 to -160 Killer, -161 to -300 Crazy,
        /// below that Mad. For example, -100 gives Killer.
        /// </summary>
        private static string PkTierName(int bright)
        {
            if (bright >= -20)
            {
                return "Normal";
            }
            if (bright >= -80)
            {
                return "Bad";
            }
            if (bright >= -160)
            {
                return "Killer";
            }
            if (bright >= -300)
            {
                return "Crazy";
            }
            return "Mad";
        }

        /// <summary>
        /// School war status, used as the tyranny card's Status delegate.
        /// </summary>
        private (Kind, string) TyrannyStatus()
        {
            var state = World.RanCtfWarClient.State;
            switch (state)
            {
                case World.RanCtfWarClient.CtfState.Ready:
                    // The note adds the queue number only when joined, and the blocked school only
                    // when BlockedSchool is 0 or more.
                    return (Kind.Open, Tr.F("เปิดรับสมัคร · เหลือ {0} นาที", World.RanCtfWarClient.ReadyRemainMinutes) +
                        (World.RanCtfWarClient.Joined ? Tr.F(" · สมัครแล้ว (คิว #{0})", World.RanCtfWarClient.Queued) : string.Empty) +
                        (World.RanCtfWarClient.BlockedSchool >= 0
                            ? Tr.F(" · สถาบัน{0} ถูกงดรอบนี้ (แชมป์ติดต่อ)",
                                World.RanCtfWarClient.SchoolNameOf(World.RanCtfWarClient.BlockedSchool))
                            : string.Empty));
                case World.RanCtfWarClient.CtfState.Start:
                    // A positive StopUnix replaces BattleRemainSec with a time computed from
                    // device UTC and floored at 0.
                    int battleSec = World.RanCtfWarClient.BattleRemainSec;
                    if (World.RanCtfWarClient.StopUnix > 0)
                    {
                        battleSec = (int)Math.Max(0, World.RanCtfWarClient.StopUnix -
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }
                    // Reads the first three counts, so the array needs at least three elements.
                    // The player part is shown only when their sum is positive.
                    int[] counts = World.RanCtfWarClient.PlayerCounts;
                    string players = counts[0] + counts[1] + counts[2] > 0
                        ? Tr.F(" · ผู้เล่น {0}/{1}/{2}", counts[0], counts[1], counts[2])
                        : string.Empty;
                    return (Kind.Live, Tr.F("กำลังรบ · เหลือ {0}", ClockSec(battleSec)) + players);
                // Done and Reward share the finished note, with or without a winner.
                case World.RanCtfWarClient.CtfState.Done:
                case World.RanCtfWarClient.CtfState.Reward:
                    return (Kind.Live, World.RanCtfWarClient.WinnerSchool >= 0
                        ? Tr.F("จบรอบ · ผู้ชนะ สถาบัน{0}", World.RanCtfWarClient.SchoolNameOf(World.RanCtfWarClient.WinnerSchool))
                        : Tr.T("จบรอบ · ไม่มีผู้ชนะ"));
                default:
                    return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", NextTyranny()));
            }
        }

        /// <summary>
        /// Returns the text for the next school war round.
        /// </summary>
        private string NextTyranny()
        {
            // The switch row's next start first, then the war client's own
            // next start, then the next time off the schedule list.
            long start = NextStartOf("tyranny");
            // The war client's own start counts only when it is still after server now.
            if (start == 0 && World.RanCtfWarClient.NextStartUnix > ServerNowUnix())
            {
                start = World.RanCtfWarClient.NextStartUnix;
            }
            if (start == 0)
            {
                // Falls back to the switch's time list, then to the card's own list, both parsed
                // by NextFromTimes.
                Card c = cards.Find(x => x.Id == "tyranny");
                ServerSwitch ss = c != null ? SwitchOf(c) : null;
                start = NextFromTimes(ss != null && ss.Time.Length > 0
                    ? ss.Time
                    : c != null && c.ScheduleTime != null ? c.ScheduleTime() : string.Empty);
            }
            // When nothing parses, a fixed fallback text is returned.
            return start > 0 ? WhenText(start) : Tr.T("13:00 พรุ่งนี้");
        }

        /// <summary>
        /// Next Saturday 21:00 by the device's local clock.
        /// </summary>
        private static string NextSaturday21()
        {
            DateTime now = DateTime.Now;
            // Days until Saturday, wrapped into 0-6. For example, Wednesday (3) gives (6-3+7)%7 =
            // 3.
            int daysUntil = ((int)DayOfWeek.Saturday - (int)now.DayOfWeek + 7) % 7;
            DateTime target = new DateTime(now.Year, now.Month, now.Day, 21, 0, 0).AddDays(daysUntil);
            // On a Saturday at or after 21:00 the target has passed, so it moves a week ahead.
            if (target <= now)
            {
                target = target.AddDays(7);
            }
            // A day or more prints whole days, truncated; for example, 1.5 days prints 1. Less
            // than a day prints a clock countdown.
            TimeSpan left = target - now;
            // Under a full day the time left is shown as a clock rather than
            // as "0 days".
            return left.TotalDays >= 1
                ? Tr.F("เสาร์ {0:dd/MM} 21:00 (อีก {1} วัน)", target, (int)left.TotalDays)
                : Tr.F("วันนี้ 21:00 (อีก {0})", ClockSec((int)left.TotalSeconds));
        }

        /// <summary>
        /// Seconds left, counted from the moment the remaining time was stamped. For example, 600 s
        /// stamped 100 s ago gives 500. It never goes below 0.
        /// </summary>
        private static int BonusLeft()
        {
            float elapsed = Time.realtimeSinceStartup - World.RanEventClient.BonusStampedAt;
            return Mathf.Max(0, World.RanEventClient.BonusRemainSeconds - Mathf.RoundToInt(elapsed));
        }

        /// <summary>
        /// Order matters. The cards must exist before the schedule grid and the card UI are built,
        /// and SelectTab at the end lays out the list and paints the first frame.
        /// </summary>
        protected override void BuildContent()
        {
            DefineCards();
            // A full-size backdrop with raycasts off, so it never takes presses meant for the
            // controls.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject
                .AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RectTransform strip = Place(Body, "Strip", new Vector4(Design.Pad, Design.Pad,
                Design.Width - Design.Pad * 2f, Design.StripH));
            Image stripFace = strip.gameObject.AddComponent<Image>();
            stripFace.color = StripBack;
            stripFace.raycastTarget = false;
            // The x cursor advances 132 per chip, so the three chips sit at 10, 142 and 274.
            float x = 10f;
            ratesExp = Chip(strip, "Exp", ref x, "EXP x1");
            ratesItem = Chip(strip, "Drop", ref x, Tr.T("ดรอป x1"));
            ratesMoney = Chip(strip, "Money", ref x, Tr.T("เงิน x1"));
            // Right-aligned in the strip: 820 - 24 - 160 - 10 puts its left edge at 626.
            clockText = TextAt(strip, "Clock", new Vector4(Design.Width - Design.Pad * 2f - 160f - 10f, 0f, 160f, Design.StripH),
                string.Empty, TextAnchor.MiddleRight, TextDim);
            clockText.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));

            // tabTop = 12 + 34 + 8 = 54.
            float tabTop = Design.Pad + Design.StripH + 8f;
            string[] labels = { Tr.T("ทั้งหมด"), Tr.T("สงคราม"), Tr.T("PK เสรี"), Tr.T("ประจำวัน"), Tr.T("ตารางสัปดาห์") };
            // Five tabs with four 6-unit gaps across 796 units give (796 - 24) / 5 = 154.4 each.
            float tabWidth = (Design.Width - Design.Pad * 2f - 6f * (TabCount - 1)) / TabCount;
            for (int i = 0; i < TabCount; i++)
            {
                // A copy per pass, because the for variable is shared by every lambda and would
                // otherwise end at TabCount.
                int idx = i;
                RectTransform tr = Place(Body, "Tab" + i, new Vector4(Design.Pad + i * (tabWidth + 6f), tabTop, tabWidth, Design.TabH));
                Image tf = tr.gameObject.AddComponent<Image>();
                tf.color = TabBack;
                tf.raycastTarget = true;
                Text tl = TextAt(tr, "L", new Vector4(0f, 0f, tabWidth, Design.TabH), labels[i], TextAnchor.MiddleCenter, TextDim);
                tl.fontSize = Mathf.Max(12, Mathf.RoundToInt(16f * Scale));
                tl.fontStyle = FontStyle.Bold;
                WrapInside(tl, 1);
                RanHudButton tb = tr.gameObject.AddComponent<RanHudButton>();
                tb.Id = "event_tab" + i;
                tb.Init(tf, null, tl);
                tb.Released += () => SelectTab((Tab)idx);
                tabFaces[i] = tf;
                tabLabels[i] = tl;
            }

            // listTop = 54 + 36 + 8 = 98, and listHeight = 470 - 98 - 12 = 360.
            float listTop = tabTop + Design.TabH + Design.CardGap;
            float listHeight = Design.Height - listTop - Design.Pad;
            listViewport = Place(Body, "List", new Vector4(Design.Pad, listTop, Design.Width - Design.Pad * 2f, listHeight));
            // RectMask2D clips cards outside the viewport.
            listViewport.gameObject.AddComponent<RectMask2D>();
            // A nearly invisible raycast target makes the viewport receive pointer events over the
            // gaps between cards.
            Image mask = listViewport.gameObject.AddComponent<Image>();
            mask.color = new Color(0f, 0f, 0f, 0.001f);
            mask.raycastTarget = true;
            // Starts at viewport height, and LayoutList grows it to fit the visible cards.
            listContent = Place(listViewport, "Content", new Vector4(0f, 0f, Design.Width - Design.Pad * 2f, listHeight));
            scroll = listViewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = listContent;
            scroll.viewport = listViewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // Takes the same rectangle as the list. SelectTab keeps exactly one of the two active.
            scheduleRoot = Place(Body, "Schedule", new Vector4(Design.Pad, listTop,
                Design.Width - Design.Pad * 2f, listHeight));
            Image scheduleBack = scheduleRoot.gameObject.AddComponent<Image>();
            scheduleBack.color = CardBack;
            scheduleBack.raycastTarget = false;
            BuildSchedule(scheduleRoot, Design.Width - Design.Pad * 2f, listHeight);

            RebuildList();
            SelectTab(Tab.All);
        }

        /// <summary>
        /// Each chip is 124 units wide, and x advances by 132, leaving an 8-unit gap.
        /// </summary>
        private Text Chip(RectTransform parent, string id, ref float x, string caption)
        {
            RectTransform value = Place(parent, "Chip" + id, new Vector4(x, 4f, 124f, 26f));
            Image face = value.gameObject.AddComponent<Image>();
            face.color = new Color(0.16f, 0.2f, 0.26f);
            face.raycastTarget = false;
            Text t = TextAt(value, "L", new Vector4(0f, 0f, 124f, 26f), caption, TextAnchor.MiddleCenter, Good);
            t.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            t.fontStyle = FontStyle.Bold;
            x += 132f;
            return t;
        }

        /// <summary>
        /// Recolours all five tabs, shows the grid or the list, and always ends with a redraw.
        /// </summary>
        private void SelectTab(Tab t)
        {
            tab = t;
            for (int i = 0; i < TabCount; i++)
            {
                bool on = (int)t == i;
                if (tabFaces[i] != null) tabFaces[i].color = on ? TabOn : TabBack;
                if (tabLabels[i] != null) tabLabels[i].color = on ? Color.white : TextDim;
            }
            bool schedule = t == Tab.Schedule;
            if (scheduleRoot != null) scheduleRoot.gameObject.SetActive(schedule);
            if (listViewport != null) listViewport.gameObject.SetActive(!schedule);
            if (!schedule)
            {
                LayoutList();
            }
            Redraw();
        }

        /// <summary>
        /// Builds UI only for cards without a Root, so repeated calls create nothing for existing
        /// cards. It then lays out again.
        /// </summary>
        private void RebuildList()
        {
            if (listContent == null)
            {
                return;
            }
            foreach (Card c in cards)
            {
                if (c.Root == null)
                {
                    BuildCard(c);
                }
            }
            LayoutList();
        }

        /// <summary>
        /// Lays out the accent bar, state chip, title, status line, blurb, and any button and
        /// results button on one card.
        /// </summary>
        private void BuildCard(Card c)
        {
            float width = Design.Width - Design.Pad * 2f;
            // Height never drops below 90, matching the step LayoutList uses.
            float height = Mathf.Max(Design.CardH, c.Height);
            c.Root = Place(listContent, "Card_" + c.Id, new Vector4(0f, 0f, width, height));
            Image cardBg = c.Root.gameObject.AddComponent<Image>();
            cardBg.color = CardBack;
            cardBg.raycastTarget = false;
            RectTransform accent = Place(c.Root, "Accent", new Vector4(0f, 0f, Design.AccentW, height));
            c.Accent = accent.gameObject.AddComponent<Image>();
            c.Accent.color = Closed;
            c.Accent.raycastTarget = false;

            RectTransform chipRoot = Place(c.Root, "Chip", new Vector4(14f, 14f, 104f, 26f));
            c.ChipBack = chipRoot.gameObject.AddComponent<Image>();
            c.ChipBack.color = Closed;
            c.ChipBack.raycastTarget = false;
            c.Chip = TextAt(chipRoot, "L", new Vector4(0f, 0f, 104f, 26f), Tr.Pick("ปิด", "Closed"), TextAnchor.MiddleCenter, Color.white);
            c.Chip.verticalOverflow = VerticalWrapMode.Overflow;
            c.Chip.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            c.Chip.fontStyle = FontStyle.Bold;

            float textLeft = 128f;
            // The text column is 796 - 128 - 174 = 494 units wide when there is a button, and 796
            // - 128 - 16 = 652 without one.
            float textWidth = width - textLeft - (c.Action != null ? Design.BtnW + 24f : 16f);
            Text title = TextAt(c.Root, "Title", new Vector4(textLeft, 4f, textWidth, 32f), TitleOf(c),
                TextAnchor.MiddleLeft, TextOn);
            c.TitleText = title;
            title.fontSize = Mathf.Max(14, Mathf.RoundToInt(19f * Scale));
            title.fontStyle = FontStyle.Bold;
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            title.verticalOverflow = VerticalWrapMode.Overflow;
            c.StatusText = TextAt(c.Root, "Status", new Vector4(textLeft, 35f, textWidth, 26f), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            c.StatusText.fontSize = Mathf.Max(12, Mathf.RoundToInt(15f * Scale));
            c.StatusText.horizontalOverflow = HorizontalWrapMode.Overflow;
            c.StatusText.verticalOverflow = VerticalWrapMode.Overflow;
            // With BodyLines = 1 the blurb is a single overflowing line; cards
            // with more lines wrap it inside the remaining card height.
            Text body = TextAt(c.Root, "Blurb", new Vector4(textLeft, 61f, textWidth, 24f), BlurbOf(c),
                TextAnchor.MiddleLeft, TextDim);
            c.BlurbText = body;
            body.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            // Multi-line blurbs are the PK guide cards; their Height is sized to hold BodyLines
            // lines.
            if (c.BodyLines > 1)
            {
                // Top-aligned and wrapped inside the remaining card height, so
                // a second or third paragraph adds lines instead of clipping.
                body.alignment = TextAnchor.UpperLeft;
                WrapInside(body, c.BodyLines);
            }
            else
            {
                body.horizontalOverflow = HorizontalWrapMode.Overflow;
                body.verticalOverflow = VerticalWrapMode.Overflow;
            }

            if (c.Action != null)
            {
                // Cards with a results button put the main button at the top. At height 112 it
                // spans 10-54 and the results button spans 60-102. Other cards centre it: (90 -
                // 44) / 2 = 23.
                float by = c.Latest != 0 ? 10f : (height - Design.BtnH) * 0.5f;
                RectTransform btn = Place(c.Root, "Btn", new Vector4(width - Design.BtnW - 12f, by, Design.BtnW, Design.BtnH));
                c.BtnFace = btn.gameObject.AddComponent<Image>();
                c.BtnFace.color = BtnBlue;
                c.BtnFace.raycastTarget = true;
                c.BtnLabel = TextAt(btn, "L", new Vector4(0f, 0f, Design.BtnW, Design.BtnH), string.Empty,
                    TextAnchor.MiddleCenter, Color.white);
                c.BtnLabel.fontSize = Mathf.Max(13, Mathf.RoundToInt(17f * Scale));
                c.BtnLabel.fontStyle = FontStyle.Bold;
                c.BtnLabel.verticalOverflow = VerticalWrapMode.Overflow;
                c.Btn = btn.gameObject.AddComponent<RanHudButton>();
                c.Btn.Id = "event_" + c.Id;
                c.Btn.Init(c.BtnFace, null, c.BtnLabel);
                // A local copy so each handler is tied to its own card.
                Card captured = c;
                c.Btn.Released += () =>
                {
                    // Re-checked on press through ActionOf, because state can change up to a
                    // second after the last redraw.
                    if (!ActionOf(captured).On)
                    {
                        return;
                    }
                    // When NeedsHost holds and Ask returns true, only a redraw follows. OnAction
                    // runs only when Ask returns false or no host is needed.
                    if (captured.NeedsHost != null && captured.NeedsHost() &&
                        World.RanChannelTransfer.Ask(captured.Id))
                    {
                        // The confirmation is the whole interaction, so no
                        // OnAction runs behind the window.
                        Redraw();
                        return;
                    }
                    captured.OnAction?.Invoke();
                    Redraw();
                };
            }
            // The results button always requests the kind stored in Latest.
            if (c.Latest != 0)
            {
                float ly = 60f;
                RectTransform latestRoot = Place(c.Root, "Latest", new Vector4(width - Design.BtnW - 12f, ly, Design.BtnW, height - ly - 10f));
                Image latestFace = latestRoot.gameObject.AddComponent<Image>();
                latestFace.color = BtnGold;
                latestFace.raycastTarget = true;
                Text latestLabel = TextAt(latestRoot, "L", new Vector4(0f, 0f, Design.BtnW, height - ly - 10f), Tr.T("ล่าสุด"), TextAnchor.MiddleCenter, Color.white);
                latestLabel.fontSize = Mathf.Max(12, Mathf.RoundToInt(15f * Scale));
                latestLabel.fontStyle = FontStyle.Bold;
                latestLabel.verticalOverflow = VerticalWrapMode.Overflow;
                RanHudButton latestButton = latestRoot.gameObject.AddComponent<RanHudButton>();
                latestButton.Id = "event_latest_" + c.Id;
                latestButton.Init(latestFace, null, latestLabel);
                // Copied so the handler keeps this card's kind.
                byte kind = c.Latest;
                latestButton.Released += () => RanWarResultWindow.Request(kind);
            }
        }

        /// <summary>
        /// Turns Kind into a sort key. Any value beyond the four known ones sorts with Closed.
        /// </summary>
        private static int KindOrder(Kind k)
        {
            switch (k)
            {
                case Kind.Live:
                    return 0;
                case Kind.Open:
                    return 1;
                case Kind.Upcoming:
                    return 2;
                default:
                    return 3;
            }
        }

        // Live, then open, then upcoming, then closed; within a group the
        // cards keep the order they were declared in.
        private void LayoutList()
        {
            // Does nothing before BuildContent has made the list.
            if (listContent == null)
            {
                return;
            }
            var visible = new List<(Card Card, Kind Kind)>();
            foreach (Card c in cards)
            {
                // The All tab shows every card; other tabs match Group. Cards without a Root are
                // neither shown nor placed.
                bool show = tab == Tab.All || c.Group == tab;
                if (c.Root != null)
                {
                    c.Root.gameObject.SetActive(show);
                    if (show)
                    {
                        // Kind is taken at layout time, so the sort reflects the state right now.
                        visible.Add((c, StatusOf(c).Kind));
                    }
                }
            }
            visible.Sort((a, b) =>
            {
                int byState = KindOrder(a.Kind).CompareTo(KindOrder(b.Kind));
                // Equal kinds keep declaration order through their index in cards.
                return byState != 0 ? byState : cards.IndexOf(a.Card).CompareTo(cards.IndexOf(b.Card));
            });
            float y = 0f;
            int layoutIndex = 0;
            foreach ((Card c, Kind _) in visible)
            {
                // y is in design units and is scaled on placement. Cards of height 90 then 112 put
                // the second card at 98 and the third at 98 + 120 = 218.
                c.Root.anchoredPosition = new Vector2(0f, -y * Scale);
                // Alternation follows visible position, so filtering a tab keeps the stripes even.
                c.Root.GetComponent<Image>().color = (layoutIndex++ & 1) == 0 ? CardBack : CardBackAlt;
                y += Mathf.Max(Design.CardH, c.Height) + Design.CardGap;
            }
            // Never shorter than the viewport, so a short list still fills it.
            float contentHeight = Mathf.Max(listViewport.sizeDelta.y, y * Scale);
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, contentHeight);
            if (scroll != null)
            {
                // Each layout scrolls back to the top, including the layouts Redraw triggers when
                // a card's state colour changes.
                scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Builds a header row of seven day columns and one row per card with InSchedule set. The
        /// dots and times are filled later by RedrawSchedule.
        /// </summary>
        private void BuildSchedule(RectTransform parent, float width, float height)
        {
            string[] dayNames = { Tr.T("จ"), Tr.T("อ"), Tr.T("พ"), Tr.T("พฤ"), Tr.T("ศ"), Tr.T("ส"), Tr.T("อา") };
            float nameW = 214f;
            // With width 796, each day column is (796 - 28 - 200 - 236) / 7 ≈ 47.4 units.
            float dayW = (width - 28f - 200f - 236f) / 7f;
            DateTime now = DateTime.Now;
            // Moves Sunday from 0 to 6 and Monday from 6... rather, Monday from 1 to 0, matching
            // the Monday-first masks.
            int today = ((int)now.DayOfWeek + 6) % 7;
            Text head = TextAt(parent, "Head", new Vector4(14f, 8f, 200f, 22f), Tr.T("กิจกรรม"),
                TextAnchor.MiddleLeft, Gold);
            head.fontSize = Mathf.Max(12, Mathf.RoundToInt(16f * Scale));
            head.fontStyle = FontStyle.Bold;
            for (int d = 0; d < 7; d++)
            {
                Text dh = TextAt(parent, $"Day{d}", new Vector4(nameW + d * dayW, 8f, dayW, 22f),
                    dayNames[d], TextAnchor.MiddleCenter, d == today ? Gold : TextDim);
                dh.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
                if (d == today)
                {
                    dh.fontStyle = FontStyle.Bold;
                }
            }
            Text timeHead = TextAt(parent, "TimeHead", new Vector4(width - 14f - 236f, 8f, 236f, 22f), Tr.T("เวลา"),
                TextAnchor.MiddleRight, Gold);
            timeHead.fontSize = Mathf.Max(12, Mathf.RoundToInt(16f * Scale));
            timeHead.fontStyle = FontStyle.Bold;

            int rows = 0;
            foreach (Card c in cards)
            {
                if (c.InSchedule)
                {
                    rows++;
                }
            }
            // Rows are at most 30 units, shrinking to fit. With 360 height and the 16 cards that
            // have InSchedule set, (360 - 40) / 16 gives 20.
            float rowH = Mathf.Min(30f, (height - 40f) / Mathf.Max(1, rows));
            float y = 36f;
            int layoutIndex = 0;
            foreach (Card c in cards)
            {
                if (!c.InSchedule)
                {
                    continue;
                }
                // The row rectangle is only a stripe. The name, cells and time are placed on the
                // grid itself at the same y.
                RectTransform row = Place(parent, "Row_" + c.Id, new Vector4(6f, y, width - 12f, rowH));
                Image rowBack = row.gameObject.AddComponent<Image>();
                rowBack.color = (layoutIndex++ & 1) == 0 ? new Color(1f, 1f, 1f, 0.02f) : new Color(0f, 0f, 0f, 0f);
                rowBack.raycastTarget = false;
                Text name = TextAt(parent, "N_" + c.Id, new Vector4(14f, y, 200f, rowH), TitleOf(c),
                    TextAnchor.MiddleLeft, TextOn);
                c.RowName = name;
                name.fontSize = Mathf.Max(12, Mathf.RoundToInt(15f * Scale));
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                name.verticalOverflow = VerticalWrapMode.Overflow;
                Text[] cells = new Text[7];
                for (int d = 0; d < 7; d++)
                {
                    // Starts as a dim dot; RedrawSchedule sets the real symbol and colour.
                    cells[d] = TextAt(parent, $"D_{c.Id}_{d}", new Vector4(nameW + d * dayW, y, dayW, rowH), "●",
                        TextAnchor.MiddleCenter, Closed);
                    cells[d].fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
                }
                Text timeCell = TextAt(parent, "T_" + c.Id, new Vector4(width - 14f - 236f, y, 236f, rowH),
                    string.Empty, TextAnchor.MiddleRight, TextDim);
                timeCell.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * Scale));
                timeCell.horizontalOverflow = HorizontalWrapMode.Overflow;
                timeCell.verticalOverflow = VerticalWrapMode.Overflow;
                scheduleRows.Add((c, cells, timeCell));
                y += rowH;
            }
        }

        /// <summary>
        /// Repaints the dots, times and names of the rows built once by BuildSchedule.
        /// </summary>
        private void RedrawSchedule()
        {
            // Recomputed on every call, so the highlight moves to the new day while the window
            // stays open.
            int today = ((int)DateTime.Now.DayOfWeek + 6) % 7;
            foreach ((Card c, Text[] cells, Text time) in scheduleRows)
            {
                int days = DaysOf(c);
                for (int d = 0; d < 7; d++)
                {
                    // Set days get a full dot, with today's column in Good. Unset days get a small
                    // dim dot.
                    bool on = (days & (1 << d)) != 0;
                    cells[d].text = on ? "●" : "·";
                    cells[d].color = !on ? new Color(0.25f, 0.26f, 0.3f)
                        : d == today ? Good : new Color(0.38f, 0.55f, 0.42f);
                }
                time.text = TimeOf(c);
                // The schedule rows are built once, so the name follows the
                // server's title here.
                if (c.RowName != null)
                {
                    string nm = TitleOf(c);
                    if (c.RowName.text != nm)
                    {
                        c.RowName.text = nm;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only while open, and at most once per realtime second.
        /// </summary>
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            if (Time.realtimeSinceStartup < nextTick)
            {
                return;
            }
            // Measured from now, not from the previous tick, so a slow frame pushes later ticks
            // back.
            nextTick = Time.realtimeSinceStartup + 1f;
            Redraw();
        }

        /// <summary>
        /// Repaints the rates and clock, then either the grid or every active card.
        /// </summary>
        private void Redraw()
        {
            // Returns until BuildContent has made the strip texts.
            if (ratesExp == null)
            {
                return;
            }
            // Any multiplier other than 1 highlights all three chips together.
            bool boost = expScale != 1f || itemScale != 1f || moneyScale != 1f;
            ratesExp.text = string.Format("EXP x{0:0.#}", expScale);
            ratesItem.text = Tr.F("ดรอป x{0:0.#}", itemScale);
            ratesMoney.text = Tr.F("เงิน x{0:0.#}", moneyScale);
            ratesExp.color = ratesItem.color = ratesMoney.color = boost ? Good : TextDim;
            // The strip clock uses the device's local time, not the UTC+7 time that WhenText uses.
            clockText.text = haveState
                ? System.DateTime.Now.ToString("dd/MM HH:mm:ss")
                : Tr.T("กำลังโหลด...");
            // On the schedule tab the card loop is skipped entirely.
            if (tab == Tab.Schedule)
            {
                RedrawSchedule();
                return;
            }
            bool layout = false;
            foreach (Card c in cards)
            {
                // Inactive roots belong to other tabs and are not repainted.
                if (c.Root == null || !c.Root.gameObject.activeSelf)
                {
                    continue;
                }
                (Kind kind, string note) = StatusOf(c);
                Color onColor = kind == Kind.Live ? LiveRed : kind == Kind.Open ? Good : kind == Kind.Upcoming ? Upcoming : Closed;
                // A changed accent colour means the Kind changed, so the list is re-sorted after
                // the loop.
                if (c.Accent.color != onColor)
                {
                    layout = true;
                }
                c.Accent.color = onColor;
                // The chip face is the accent colour darkened to 55%, with full alpha kept.
                c.ChipBack.color = onColor * new Color(0.55f, 0.55f, 0.55f, 1f);
                c.Chip.text = kind == Kind.Live ? "LIVE" : kind == Kind.Open ? Tr.T("เปิดรับ") : kind == Kind.Upcoming ? Tr.T("ถัดไป") : Tr.Pick("ปิด", "Closed");
                c.StatusText.text = note;
                // Title follows the server after a reload too (the name
                // is fixed at build time otherwise) and a blurb that
                // needs the server's own numbers is written after them.
                if (c.TitleText != null)
                {
                    string live = TitleOf(c);
                    if (c.TitleText.text != live)
                    {
                        c.TitleText.text = live;
                    }
                }
                // Cards without their own Blurb are never rewritten, even when the server sends a
                // note.
                if (c.BlurbText != null && c.Blurb != null)
                {
                    string text = BlurbOf(c);
                    if (c.BlurbText.text != text)
                    {
                        c.BlurbText.text = text;
                    }
                }
                c.StatusText.color = kind == Kind.Upcoming ? Upcoming : kind == Kind.Open ? Good : kind == Kind.Live ? LiveRed : TextDim;
                if (c.Action != null && c.BtnFace != null)
                {
                    (string label, Color face, bool on) = ActionOf(c);
                    c.BtnLabel.text = label;
                    // Off buttons always show BtnOff and a dim label, whatever face the card
                    // returned.
                    c.BtnFace.color = on ? face : BtnOff;
                    c.BtnLabel.color = on ? Color.white : TextDim;
                }
            }
            if (layout)
            {
                LayoutList();
            }
        }

        /// <summary>
        /// Reads a 16-bit length, then that many UTF-8 bytes. On a little-endian platform, bytes 03
        /// 00 'a' 'b' 'c' at offset 10 give "abc" and next 15. A missing length leaves next
        /// unchanged, and an overlong one sets next to the end so callers' loops stop.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length)
            {
                return string.Empty;
            }
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length)
            {
                next = p.Length;
                return string.Empty;
            }
            return System.Text.Encoding.UTF8.GetString(p, offset + 2, len);
        }

        /// <summary>
        /// Turns a realtime deadline into a clock string, floored at zero once the deadline passes.
        /// </summary>
        private static string Clock(float deadlineRealtime)
        {
            return ClockSec(Mathf.Max(0, Mathf.RoundToInt(deadlineRealtime - Time.realtimeSinceStartup)));
        }

        /// <summary>
        /// Asks for confirmation before leaving a running match from a card's
        /// own button.
        /// </summary>
        public static void AskLeaveWar(string what, Action leave)
        {
            // A danger-styled confirm whose OnConfirm is the given leave call. Nothing leaves
            // until the player confirms.
            var dialog = new RanConfirmDialog.Request
            {
                Title = Tr.T("ออกจากสนาม"),
                Headline = what,
                Change = Tr.T("ในสนาม  →  ออก"),
                ConfirmLabel = Tr.T("ออกจากสนาม"),
                Danger = true,
                OnConfirm = leave,
            };
            dialog.Line(Tr.T("ออกระหว่างแข่ง คะแนน/สิทธิ์รางวัลของรอบนี้อาจหายไป"));
            dialog.Risk = Tr.T("อาจกลับเข้ารอบเดิมไม่ได้");
            RanConfirmDialog.Show(dialog);
        }

        /// <summary>
        /// Minutes and seconds under an hour, hours otherwise: 125 → "2:05", 3725 → "1:02:05", and
        /// any negative value → "0:00".
        /// </summary>
        private static string ClockSec(int s)
        {
            s = Mathf.Max(0, s);
            if (s < 3600)
            {
                return $"{s / 60}:{s % 60:00}";
            }
            return $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
        }
    }
}
