using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud {

    /// <summary>
    /// Every movable HUD control: its anchor, its offset from that anchor, and its size, in the
    /// reference canvas (1920x845, landscape). `x` grows to the right and `y` is negative going
    /// DOWN, so `x=12, y=-4` on a TL-anchored control sits 12px right of the left edge and 4px
    /// below the top.
    ///
    /// Shape: <c>[{"id":"vitals","anchor":"TL","x":8,"y":-5,"w":340,"h":120}]</c>.
    ///
    /// LOADED: `Resources.Load("UI/hud_mobile_layout")`. A missing or unparseable file falls
    /// back to Defaults() below.
    /// </summary>
    public static class RanHudLayout {
        public const float RefWidth = 1920f;
        /// <summary>
        /// Height is fixed. RectOf and the edge test always use RefHeight, and only the width comes
        /// from the caller.
        /// </summary>
        public const float RefHeight = 845f;

        /// <summary>Resources-relative path of the file production reads (no extension).</summary>
        public const string ResourcePath = "UI/hud_mobile_layout";

        /// <summary>Where the editor writes it back; the file this class parses.</summary>
        public const string AssetPath = "Assets/Resources/UI/hud_mobile_layout.json";

        static Dictionary<string, RanHudControl> table;

        /// <summary>True once a layout file parsed - false means the built-in defaults are in use.</summary>
        static bool loadedFromFile;

        static List<RanHudControl> order;

        public static bool LoadedFromFile { get { EnsureLoaded(); return loadedFromFile; } }

        /// <summary>
        /// One control's layout by id. An unknown id logs a warning and yields a control at
        /// (0,0) in the default anchor.
        /// </summary>
        public static RanHudControl Get(string id) {
            EnsureLoaded();
            if (!table.TryGetValue(id, out RanHudControl c)) {
                Debug.LogWarning("[RanHudLayout] no control '" + id + "' in the layout; using (0,0) - run RAN Mobile > HUD Layout Editor and save.");
                // This control is not added to table, so the warning repeats on every call for the
                // same id. Its null anchor reads as TL through AnchorVector.
                c = new RanHudControl { id = id };
            }
            // Every accessor (Pos, Size, Circle, AnchorOf, Diameter) goes through Get, so all of
            // them see the PC-bar shift.
            return ShiftedForPcBar(c);
        }

        /// <summary>
        /// With the PC skill bar in use, every TL-anchored control and the two dock toggles
        /// (dockQuest/dockParty) move right by the width the bar reserves. Nothing is resized.
        /// </summary>
        static RanHudControl ShiftedForPcBar(RanHudControl c) {
            if (!RanPcSkillBar.UsesPcLayout) return c;
            // The two dock toggles are BL-anchored but still move, because the check is by id as
            // well as by anchor.
            if (c.anchor != "TL" && !ShiftsWithQuestPanel(c.id)) return c;
            // Clone rather than shift in place: moving the stored entry would add ReservedWidth
            // again on every Get, so controls would creep right with each call.
            RanHudControl shifted = c.Clone();
            // ReservedWidth is added in reference pixels before any scale is applied.
            shifted.x = c.x + RanPcSkillBar.ReservedWidth;
            return shifted;
        }

        static bool ShiftsWithQuestPanel(string id) {
            return id == "dockQuest" || id == "dockParty";
        }

        public static Vector2 Pos(string id) { RanHudControl c = Get(id); return new Vector2(c.x, c.y); }
        public static Vector2 Size(string id) { RanHudControl c = Get(id); return new Vector2(c.w, c.h); }

        /// <summary>The w of a round control is its diameter; this is the stick notation, circle(x,y,d).</summary>
        public static float Diameter(string id) { return Get(id).w; }

        /// <summary>A round control as (x, y, diameter).</summary>
        public static Vector3 Circle(string id) {
            RanHudControl c = Get(id);
            return new Vector3(c.x, c.y, c.w);
        }

        /// <summary>
        /// Unit anchor: (0,0) left-bottom, (1,1) right-top, (0.5,1) centre-top. `y` points UP,
        /// so a TL control is (0,1), a BR one is (1,0) and a BL/bottom-centre one is y 0.
        /// </summary>
        public static Vector2 AnchorOf(string id) {
            return AnchorVector(Get(id).anchor);
        }

        public static Vector2 AnchorVector(string anchor) {
            switch (anchor) {
                case "TR": return new Vector2(1f, 1f);
                case "BL": return new Vector2(0f, 0f);
                case "BR": return new Vector2(1f, 0f);
                case "TC": return new Vector2(0.5f, 1f);
                case "BC": return new Vector2(0.5f, 0f);
                // A null, empty or unknown anchor also lands here, so it reads as TL.
                default:   return new Vector2(0f, 1f); // TL
            }
        }

        /// <summary>
        /// Every control, in layout order, at its CURRENT anchor/x/y/w/h (so the editor sees
        /// what production uses).
        /// </summary>
        public static IEnumerable<RanHudControl> All() {
            EnsureLoaded();
            // This is the live list, not a copy, and it shares its objects with table, so changing
            // an entry changes what Get returns. These entries carry no PC-bar shift; only Get
            // applies it.
            return order;
        }

        /// <summary>
        /// Screen rect (y down) of one control on a canvas this WIDE at `scale`. Round controls
        /// are centred on their point; the rest are placed by their anchor.
        /// </summary>
        public static Rect RectOf(RanHudControl c, float canvasWidth, float scale) {
            const float h = RefHeight;
            Vector2 anchor = AnchorVector(c.anchor);
            float ax = anchor.x * canvasWidth;
            float ay = (1f - anchor.y) * h; // screen y points DOWN: a TL control's origin is minY
            float px = ax + c.x * scale;
            // For top anchors y is negative going down, so py grows downward. For bottom anchors y
            // is positive going up from the bottom edge. For example, item0 (BR, -274, 428, d 72)
            // on a 1920 canvas at scale 1 gives px 1646 and py 417, so its rect is (1610, 381, 72,
            // 72).
            float py = ay - c.y * scale;
            if (c.id == "chat") {
                // The chat panel is placed by its margins: x is the left margin, w the right
                // margin and y the bottom margin.
                float left = c.x * scale;
                float rightEdge = canvasWidth - c.w * scale;
                float bottomEdge = RefHeight - c.y * scale;
                // The chat rect ignores the anchor and measures from the full canvas. At width
                // 1920 and scale 1 the defaults give left 392, right edge 1310 and top 619, so the
                // rect is (392, 619, 918, 220). The width floor of 10 stops a narrow canvas from
                // producing a negative width.
                return new Rect(left, bottomEdge - c.h * scale, Mathf.Max(10f, rightEdge - left), c.h * scale);
            }
            if (c.round) {
                float d = c.w * scale;
                return new Rect(px - d * 0.5f, py - d * 0.5f, d, d);
            }
            float w = c.w * scale, hh = c.h * scale;
            // Left anchors grow rightward from px, right anchors end at px, and centre anchors
            // straddle it.
            float xMin = anchor.x <= 0f ? px : anchor.x >= 1f ? px - w : px - w * 0.5f;
            float yMin = anchor.y >= 1f ? py : py - hh; // top-anchored: py is the TOP edge
            return new Rect(xMin, yMin, w, hh);
        }

        /// <summary>
        /// chat and overlays are left out of both the edge test and the overlap test.
        /// </summary>
        static bool Collidable(RanHudControl c) { return c.id != "chat" && !c.overlay; }

        /// <summary>True if any two hit-boxes overlap, or one crosses the canvas edge.</summary>
        public static bool HasCollision(float canvasWidth, float scale) {
            EnsureLoaded();
            return HasCollision(order, canvasWidth, scale);
        }

        /// <summary>
        /// The chat panel and the overlays are exempt from both the edge and the overlap test.
        /// </summary>
        public static bool HasCollision(IReadOnlyList<RanHudControl> order, float canvasWidth, float scale) {
            int n = order.Count;
            Rect[] rects = new Rect[n];
            for (int i = 0; i < n; i++) rects[i] = RectOf(order[i], canvasWidth, scale);
            for (int i = 0; i < n; i++) {
                Rect a = rects[i];
                if (Collidable(order[i])) {
                    // A control may spill up to half a pixel past a canvas edge before it counts
                    // as leaving the screen.
                    if (a.xMin < -0.5f || a.yMin < -0.5f
                        || a.xMax > canvasWidth + 0.5f || a.yMax > RefHeight + 0.5f) return true;
                }
                if (!Collidable(order[i])) continue;
                for (int j = i + 1; j < n; j++) {
                    if (!Collidable(order[j])) continue;
                    Rect b = rects[j];
                    // Two boxes must overlap by more than half a pixel on both axes to count.
                    // Shared edges and float noise are not collisions. j starts at i+1, so each
                    // pair is tested once.
                    if (a.xMax > b.xMin + 0.5f && b.xMax > a.xMin + 0.5f
                        && a.yMax > b.yMin + 0.5f && b.yMax > a.yMin + 0.5f) return true;
                }
            }
            return false;
        }

        static float cachedForWidth = -1f;
        static float cachedMaxScale = 1f;

        /// <summary>
        /// Largest `_hudContentScale` the laid-out HUD survives on a canvas this wide, never
        /// above 1.4 (the HUD's own ceiling). MEMOISED PER WIDTH: callers poll this every
        /// frame, and the search behind it runs ~24 collision sweeps.
        /// </summary>
        public static float MaxCleanScale(float canvasWidth) {
            // Only one width is cached. Widths within half a pixel reuse the result, but
            // alternating between two widths recomputes every time.
            if (Mathf.Abs(canvasWidth - cachedForWidth) < 0.5f) return cachedMaxScale;
            EnsureLoaded();
            cachedMaxScale = MaxCleanScale(order, canvasWidth);
            cachedForWidth = canvasWidth;
            return cachedMaxScale;
        }

        public static float MaxCleanScale(IReadOnlyList<RanHudControl> order, float canvasWidth) {
            // 0.8 is the floor even if it collides; otherwise bisect between 0.8 and 1.4.
            if (HasCollision(order, canvasWidth, 0.8f)) return 0.8f;
            if (!HasCollision(order, canvasWidth, 1.4f)) return 1.4f;
            float low = 0.8f, high = 1.4f;
            // 24 halvings of the 0.6 span shrink the step to about 3.6e-8, which is finer than
            // float spacing near 1. The last few iterations therefore change nothing.
            for (int iter = 0; iter < 24; iter++) {
                float mid = (low + high) * 0.5f;
                if (HasCollision(order, canvasWidth, mid)) high = mid; else low = mid;
            }
            // low only ever moves to a mid that tested clean, and starts at 0.8, which passed
            // above. So the result never collides, and high always does.
            return low;
        }

        /// <summary>
        /// THE production load path. Reads Resources/UI/hud_mobile_layout.json. Any gap in the
        /// file keeps the built-in value, so a partial or old layout degrades to the defaults
        /// instead of collapsing the HUD to (0,0).
        /// </summary>
        static void EnsureLoaded() {
            // A null table means not loaded. Reload and ApplyInMemory clear it to force a rebuild.
            if (table != null) return;
            // LoadFile returns null for a missing asset, an unparseable file or an empty control
            // list, and each of these falls back to the built-in layout.
            RanHudLayoutFile file = LoadFile() ?? DefaultFile();
            Apply(file, false);
        }

        static RanHudLayoutFile LoadFile() {
            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null) return null;
            try {
                RanHudLayoutFile loaded = JsonUtility.FromJson<RanHudLayoutFile>(asset.text);
                if (loaded == null || loaded.controls == null || loaded.controls.Length == 0) return null;
                // This flag is set only when the parse succeeds and the file has at least one
                // control.
                loadedFromFile = true;
                return loaded;
            } catch (System.Exception ex) {
                // A broken file must look broken, not silently shift half the HUD.
                Debug.LogWarning("[RanHudLayout] " + ResourcePath + ".json will not parse (" + ex.Message + "); falling back to the built-in layout.");
                return null;
            }
        }

        // ---------------------------------------------------------------------
        //  Apply one file, keyed by id. The order is FIXED by defaults: a file
        //  control that is not in the built-in list is ignored, and a built-in
        //  control the file lacks keeps its default - so a hand-edited file can
        //  break placement but cannot add, drop or reorder a control.
        // ---------------------------------------------------------------------

        static void Apply(RanHudLayoutFile file, bool fromFile) {
            order = new List<RanHudControl>();
            table = new Dictionary<string, RanHudControl>();

            Dictionary<string, RanHudControl> byId = new Dictionary<string, RanHudControl>();
            if (file != null && file.controls != null) {
                foreach (RanHudControl c in file.controls)
                    if (!string.IsNullOrEmpty(c.id)) byId[c.id] = c;
            }

            foreach (RanHudControl def in Defaults()) {
                RanHudControl c = def;
                if (byId.TryGetValue(def.id, out RanHudControl f)) {
                    // The merge copies values from the file entry but never stores that object, so
                    // later changes to the caller's controls do not reach the table.
                    RanHudControl merged = def.Clone();
                    // Field-by-field: an empty anchor or a non-positive size keeps the built-in
                    // value, and none of the other state (derivedHeight, round, overlay) is
                    // wiped by a partial entry.
                    merged.anchor = string.IsNullOrEmpty(f.anchor) ? def.anchor : f.anchor;
                    // x and y have no fallback. The entry's value is used even when it is 0, so
                    // only anchor, w and h can keep their built-in values.
                    merged.x = f.x;
                    merged.y = f.y;
                    merged.w = f.w > 0f ? f.w : def.w;
                    merged.h = f.h > 0f ? f.h : def.h;
                    c = merged;
                }
                order.Add(c);
                table[c.id] = c;
            }
            // A live edit also counts as file-sourced, so LoadedFromFile stays true after
            // ApplyInMemory.
            if (fromFile) loadedFromFile = true;
        }

        /// <summary>Drop the cache and re-read the file, so the running HUD follows without an
        /// app restart.</summary>
        public static void Reload() {
            table = null;
            order = null;
            // This is cleared first because LoadFile sets it again only when a file parses.
            loadedFromFile = false;
            // The cached width is reset so the next MaxCleanScale call measures the new layout
            // instead of returning the old result.
            cachedForWidth = -1f;
            Resources.UnloadUnusedAssets();
            EnsureLoaded();
        }

        /// <summary>
        /// Apply an edit LIVE from the given controls, without reading the file.
        /// </summary>
        public static void ApplyInMemory(IEnumerable<RanHudControl> controls) {
            RanHudLayoutFile file = new RanHudLayoutFile();
            List<RanHudControl> list = new List<RanHudControl>(controls);
            file.controls = list.ToArray();
            table = null; // rebuild from this snapshot, not the last file
            // Any change to the layout can change the clean scale, so the memo is dropped here as
            // well.
            cachedForWidth = -1f;
            Apply(file, true);
        }

        /// <summary>The built-in layout as a serialisable file, for the editor's "reset" and for
        /// writing the first file by hand.</summary>
        public static RanHudLayoutFile DefaultFile() {
            // A fresh array is built on every call, so changing the returned file never alters the
            // defaults.
            return new RanHudLayoutFile { controls = Defaults() };
        }

        /// <summary>Current layout in stable order - the editor iterates this and never expects nulls.</summary>
        public static RanHudControl[] Snapshot() {
            EnsureLoaded();
            RanHudControl[] copy = new RanHudControl[order.Count];
            // Each entry is cloned, so the editor can change the snapshot without touching the
            // running HUD until ApplyInMemory.
            for (int i = 0; i < order.Count; i++) copy[i] = order[i].Clone();
            return copy;
        }

        static RanHudControl Rect(string id, string anchor, float x, float y, float w, float h, string note, bool derivedHeight = false) {
            return new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = w, h = h, note = note, derivedHeight = derivedHeight };
        }

        static RanHudControl Round(string id, string anchor, float x, float y, float d, string note) {
            // A round control stores its diameter in both w and h.
            return new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = d, h = d, round = true, note = note };
        }

        // overlay = floating info panel, NOT a HUD slot: no collision sweep (panels legitimately
        // sit over slots). Anchor = intended resting corner.
        static RanHudControl Overlay(string id, string anchor, float x, float y, float w, float h, string note) {
            return new RanHudControl { id = id, anchor = anchor, x = x, y = y, w = w, h = h, overlay = true, note = note };
        }

        /// <summary>THE built-in layout - the fallback for every control and every value the layout file lacks.</summary>
        public static RanHudControl[] Defaults() {
            // The order of this list is the layout order for good: Apply walks it, so a file
            // cannot add, drop or reorder controls. A new control must be added here to exist at
            // all.
            return new RanHudControl[] {
                Rect("vitals",     "TL",   8f,   -5f, 340f, 120f, "HP/MP/SP/EXP frame", derivedHeight: true),
                Rect("cpRow",      "TL",   8f, -127f, 340f,  24f, "CP gauge under the frame"),
                Rect("level",      "TL",  12f, -155f, 140f,  36f, "Level plate", derivedHeight: true),
                Round("energyIcon","TL", 178f, -151f,  44f, "Vehicle battery icon"),
                Round("petIcon",   "TL", 232f, -151f,  44f, "Pet satiety icon"),
                Rect("ping",       "TL", 365f,   -4f,  90f,  26f, "Ping readout"),
                Round("voice",     "TL", 384f, -66f,  64f, "Voice chat mic"),
                Round("voiceSpk",  "TL", 384f, -138f, 64f, "Voice chat speaker (ฟัง/ไม่ฟัง)"),
                Rect("fps",        "TL", 460f,   -4f,  90f,  26f, "FPS readout"),
                Rect("clock",      "TR", -218f,  -4f, 520f,  26f, "Date / time / map name"),
                Rect("coord",      "TR", -14f,   -4f, 150f,  26f, "Coordinates"),

                Rect("minimap",    "TR", -14f,  -30f, 240f, 168f, "Minimap"),
                Rect("menu",       "TR", -14f,  -222f, 58f,  58f, "MENU"),
                Rect("quest",      "TR", -76f,  -222f, 58f,  58f, "Quest"),
                Rect("bag",        "TR", -138f, -222f, 58f,  58f, "Bag"),
                Rect("topup",      "TR", -316f,  -30f, 58f,   58f, "Top-up points"),
                Rect("mall",       "TR", -316f,  -92f, 58f,   58f, "Item mall"),
                Rect("eventBtn",   "TR", -316f, -154f, 58f,   58f, "Event menu"),
                Round("quick",     "TR", -286f, -251f, 52f,  "Quick-slot / launcher"),
                Round("pk",        "TR", -350f, -305f, 58f,  "PK toggle (วงกลม เล็กกว่าปุ่มสกิล 80)"),
                Rect("bonus",      "TR", -14f,  -288f, 240f, 26f,  "Bonus time gauge"),
                Rect("notice",     "TC", 0f,    -158f, 760f, 40f,  "Refusal / notice line"),
                Rect("target",     "TC", 0f,    -56f,  520f, 54f,  "Target name + health"),

                // Overlays (floating info panels): not HUD slots. Anchor = intended resting
                // corner; overlay=true means no slot lives under them, so HasCollision skips
                // them and they never displace a real control.
                Overlay("questTracker", "TL", 14f, -232f, 300f, 130f, "Quest tracker list"),
                Overlay("buffBar",      "TL", 12f, -195f, 216f, 108f, "Buff icons (3 rows)"),
                Overlay("partyBar",     "TL", 12f, -320f, 200f, 280f, "Party member frames"),
                Overlay("pveBanner",    "TC",  0f,   -6f, 760f, 64f, "PVE dungeon strip"),
                Overlay("ctfBanner",    "TC",  0f,  -64f, 560f, 64f, "CTF scoreboard strip"),
                Overlay("duelBanner",   "TC",  0f,  -70f, 460f, 40f, "Duel score banner"),
                Overlay("bossMeter",    "TR", -14f,-338f, 344f, 174f, "Boss damage meter (อันดับ 1-5 + DPS)"),
                Overlay("hireSummon",   "TL", 236f,-188f, 170f, 40f,  "Hired animal status (นักฝึกสัตว์)"),

                Round("item0",     "BR", -274f, 428f,  72f, "Consumable HP"),
                Round("item1",     "BR", -163f, 428f,  72f, "Consumable MP"),
                Round("item2",     "BR", -72f,  428f,  72f, "Consumable SP"),
                Round("item3",     "BR", -385f, 428f,  72f, "Consumable CP"),
                Round("card0",     "BR", -274f, 498f,  58f, "Card slot 1 (บัตร)"),
                Round("card1",     "BR", -163f, 498f,  58f, "Card slot 2 (บัตร)"),
                Round("card2",     "BR", -72f,  498f,  58f, "Card slot 3 (บัตร)"),
                Round("skill0",    "BR", -330f,  60f,  80f, "Skill slot 1"),
                Round("skill1",    "BR", -345f, 150f,  80f, "Skill slot 2"),
                Round("skill2",    "BR", -330f, 240f,  80f, "Skill slot 3"),
                Round("skill3",    "BR", -266f, 322f,  80f, "Skill slot 4"),
                Round("skill4",    "BR", -180f, 340f,  80f, "Skill slot 5"),
                Round("skill5",    "BR", -85f,  310f,  80f, "Skill slot 6"),
                Round("skill6",    "BR", -42f,  225f,  80f, "Skill slot 7"),
                Round("skill7",    "BR", -52f,  130f,  80f, "Skill slot 8"),
                Round("skill8",    "BR", -435f, 175f,  80f, "Skill slot 9"),
                Round("skill9",    "BR", -420f, 292f,  80f, "Skill slot 10"),
                Round("attack",    "BR", -183f, 173f, 110f, "Attack"),
                Round("page1",     "BR", -1130f, 50f, 94f, "Skill page 1"),
                Round("page2",     "BR", -1030f, 50f, 94f, "Skill page 2"),
                Round("page3",     "BR", -930f,  50f, 94f, "Skill page 3"),
                Round("page4",     "BR", -830f,  50f, 94f, "Skill page 4"),
                Round("armSwap",   "BR",  -60f,  40f,  56f, "Extreme weapon set A/B swap"),
                Round("macro",     "BR", -430f,  29f,  52f, "M - macro"),
                Round("auto",      "BR", -430f,  87f,  52f, "A - auto"),
                Rect("chatBtn",    "BR", -486f,  12f, 108f,  34f, "Show Chat"),
                Rect("quickChat",  "BR", -486f,  52f, 108f,  34f, "Quick chat (preset lines)"),
                Round("targetBtn", "BR", -148f,  29f,  46f, "Target picker"),

                Rect("itemfeed",   "BL", 280f, 132f, 360f, 210f, "Item gain feed"),
                Rect("ammo",       "BL", 330f, 97f,  240f,  30f, "Ammo readout"),
                Round("walk",      "BL", 280f,  35f,  56f, "Walk"),
                Round("run",       "BL", 348f,  35f,  56f, "Run"),
                Round("ride",      "BL", 416f,  35f,  56f, "Ride on/off"),
                Round("pickup",    "BL", 484f,  35f,  56f, "Pick up nearest drop"),
                Round("dockQuest", "BL", 75f,   35f,  68f, "Quest panel toggle"),
                Round("dockParty", "BL", 158f,  35f,  68f, "Party panel toggle"),
                Round("stick",     "BL", 215f, 213f, 200f, "Thumbstick (w = diameter)"),

                Rect("chat",       "BL", 392f,   6f, 610f, 220f,
                    "Chat panel (x=left margin, w=right margin, h=step 1 height)")
            };
        }
    }
}
