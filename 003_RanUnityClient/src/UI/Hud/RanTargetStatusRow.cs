/*
 * Shows a row of status icons under the target bar for whoever is currently targeted: the local
 * character's own buffs, cached buffs of other players, or buffs of non-player targets, followed
 * by up to four state-blow slots. Create builds a fixed pool of cells once. Update calls Refresh
 * immediately when the target changes and otherwise every RefreshEvery seconds of unscaled time.
 * Refresh fills the pooled Entry objects, sorts them, and Paint copies the first MaxCells of them
 * onto the cells and hides the rest.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // แถวไอคอนสถานะของเป้าหมาย (buff / debuff / state blow) ใต้แถบเป้าหมาย
    //
    // ตัวเราใช้ buff ของเราเอง, player รายอื่นใช้ที่ cache ไว้, NPC ใช้ RanBuffClient.CrowFactsOf
    // แล้วต่อท้ายด้วย state blow สูงสุด 4 ช่อง
    public sealed class RanTargetStatusRow : MonoBehaviour
    {
        /// <summary>
        /// Up to MaxEntries statuses are collected and sorted, but only the first MaxCells of them
        /// after sorting get a cell; the rest are dropped from view.
        /// </summary>
        const int MaxCells = 10;
        const int MaxEntries = 32;

        /// <summary>
        /// Pixel sizes are in reference units and are multiplied by the HUD scale wherever they are
        /// used.
        /// </summary>
        const float IconPx = 30f;
        const float GapPx = 3f;
        const float RefreshEvery = 0.25f;

        /// <summary>
        /// Both pools are allocated once in Build and reused on every refresh; count says how many
        /// entries are filled in the current pass.
        /// </summary>
        readonly Cell[] cells = new Cell[MaxCells];
        readonly Entry[] entries = new Entry[MaxEntries];

        RectTransform root;
        Font font;
        float scale = 1f;
        int count;
        float nextRefresh;
        /// <summary>
        /// Starts at a value no real id should match, so the first Update comparison does not skip
        /// a refresh.
        /// </summary>
        int lastId = int.MinValue;
        bool lastIsPlayer;

        // เขียว = buff, แดง = debuff
        static readonly Color BuffFrame = new Color(0.30f, 0.85f, 0.40f, 0.95f);
        static readonly Color DebuffFrame = new Color(0.95f, 0.22f, 0.20f, 0.95f);
        static readonly Color NoIcon = new Color(0.30f, 0.30f, 0.36f, 0.95f);

        /// <summary>
        /// Returns null when there is no target bar. The row is anchored to the bar's bottom centre
        /// with its pivot at the top, so it hangs 4 scaled pixels below the bar. It is 11 icons
        /// wide, and its cells are built before the component is returned.
        /// </summary>
        public static RanTargetStatusRow Create(RectTransform targetBar, float hudScale, Font font)
        {
            if (targetBar == null) return null;
            GameObject go = new GameObject("TargetStatusRow", typeof(RectTransform));
            go.transform.SetParent(targetBar, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);   // กลางขอบล่าง ใต้แถบเป้าหมาย
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -4f * hudScale);
            rt.sizeDelta = new Vector2(IconPx * 11f, IconPx) * hudScale;

            RanTargetStatusRow row = go.AddComponent<RanTargetStatusRow>();
            row.root = rt;
            row.scale = hudScale;
            row.font = font != null ? font : RanFont.Main;
            row.Build();
            return row;
        }

        /// <summary>
        /// Entries and cells must both exist before Refresh runs, because Refresh writes entries
        /// and Paint reads cells.
        /// </summary>
        void Build()
        {
            for (int i = 0; i < MaxEntries; i++) entries[i] = new Entry();
            for (int i = 0; i < MaxCells; i++) cells[i] = NewCell(i);
            Refresh();
        }

        /// <summary>
        /// Each cell is anchored to the top centre of the row; Paint sets its horizontal position.
        /// The icon is inset by 2 scaled pixels on every side so the frame image shows as a
        /// coloured border. The cell starts inactive.
        /// </summary>
        Cell NewCell(int i)
        {
            Cell c = new Cell();
            float s = IconPx * scale;

            GameObject go = new GameObject("S" + i, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            c.Root = go.GetComponent<RectTransform>();
            c.Root.anchorMin = c.Root.anchorMax = new Vector2(0.5f, 1f);
            c.Root.pivot = new Vector2(0.5f, 1f);
            c.Root.sizeDelta = new Vector2(s, s);
            c.Frame = go.GetComponent<Image>();
            c.Frame.raycastTarget = false;

            // ไอคอนสกิล
            GameObject ig = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            ig.transform.SetParent(c.Root, false);
            RectTransform ir = ig.GetComponent<RectTransform>();
            ir.anchorMin = Vector2.zero;
            ir.anchorMax = Vector2.one;
            ir.offsetMin = new Vector2(2f, 2f) * scale;
            ir.offsetMax = new Vector2(-2f, -2f) * scale;
            c.Icon = ig.GetComponent<Image>();
            c.Icon.raycastTarget = false;
            c.Icon.preserveAspect = true;

            // ชื่อย่อของ state blow กลางช่อง
            c.Tag = MakeText(c.Root, "Tag", MaxCells, TextAnchor.MiddleCenter);

            c.Time = MakeText(c.Root, "Time", 11, TextAnchor.LowerCenter);
            c.Time.color = Color.white;

            go.SetActive(false);
            return c;
        }

        /// <summary>
        /// The text stretches over the whole cell, its font size never drops below 8, and overflow
        /// is allowed so short labels are never clipped. A dark drop shadow keeps it readable over
        /// icons.
        /// </summary>
        Text MakeText(RectTransform parent, string name, int size, TextAnchor align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            t.alignment = align;
            t.color = Color.white;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            Shadow sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.95f);
            sh.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// Resetting the deadline to zero makes the first Update after re-enabling refresh at once,
        /// since unscaled time is never below zero.
        /// </summary>
        void OnEnable() { nextRefresh = 0f; }

        void Update()
        {
            // เทียบ id กับที่ refresh ล่าสุด — ถ้าเป้าหมายเปลี่ยนให้อ่านใหม่ทันที
            // นอกนั้น refresh ตาม RefreshEvery
            CombatController cc = CombatController.Instance;
            int id = cc != null ? cc.TargetGaeaId : 0;
            bool isPlayer = cc != null && cc.TargetIsPlayer;
            // Skips only while the target id, the player flag and the refresh timer are all
            // unchanged.
            if (id == lastId && isPlayer == lastIsPlayer && Time.unscaledTime < nextRefresh) return;
            Refresh();
        }

        void Refresh()
        {
            // The next deadline is set first, so a refresh forced by a target change also restarts
            // the timer.
            nextRefresh = Time.unscaledTime + RefreshEvery;

            CombatController cc = CombatController.Instance;
            int id = cc != null ? cc.TargetGaeaId : 0;
            bool isPlayer = cc != null && cc.TargetIsPlayer;
            lastId = id;
            lastIsPlayer = isPlayer;
            // With no target (id 0) count stays 0 and Paint hides every cell.
            count = 0;

            if (id != 0)
            {
                // A player target whose id equals the session's ChaNum is the local character, so
                // the local buff list is read instead of a remote cache.
                if (isPlayer && id == GameSession.ChaNum)
                {
                    // ตัวเรา
                    IReadOnlyList<RanBuffClient.Fact> facts = RanBuffClient.Facts;
                    for (int i = 0; i < facts.Count; i++) AddFact(facts[i]);
                }
                else if (isPlayer)
                {
                    foreach (KeyValuePair<int, RanBuffClient.Fact> kv in RanBuffClient.RemoteFactsOf(id))
                        AddFact(kv.Value);
                }
                else
                {
                    foreach (RanBuffClient.Fact f in RanBuffClient.CrowFactsOf(id)) AddFact(f);
                }

                // Four state-blow slots are checked; a type of 0 means the slot is empty. Players
                // and non-players are read from separate sources.
                for (int slot = 0; slot < 4; slot++)
                {
                    int type = isPlayer
                        ? RanStateBlowVisual.BlowOf(id, slot, out float left)
                        : RanStateBlowVisual.MobBlowOf(id, slot, out left);
                    if (type != 0) AddBlow(type, left);
                }

                SortEntries();
            }

            Paint();
        }

        void AddFact(RanBuffClient.Fact f)
        {
            // Null, unset and expired timed facts are skipped. Once MaxEntries is reached, further
            // facts are silently ignored.
            if (f == null || !f.IsSet || count >= MaxEntries) return;

            bool inf = f.Infinite;
            float left = f.AgeLeft;
            if (!inf && left <= 0f) return;

            RanSkillTable.Skill skill = RanSkillTable.Get(f.MainId, f.SubId);
            if (skill == null) return;   // skill ที่ไม่รู้จัก — ไม่เอากรอบว่าง ๆ มาโชว์

            Entry e = entries[count++];
            e.Icon = skill.Icon;
            e.Left = left;
            e.Infinite = inf;
            // A skill whose ImpactSide is 1 is framed as a debuff; every other value is framed as
            // a buff.
            e.Debuff = skill.ImpactSide == 1;
            e.Blow = 0;
        }

        /// <summary>
        /// A state blow has no sprite, never lasts forever and is always framed as a debuff. Its
        /// non-zero Blow type is what Paint uses to tell it apart from a fact.
        /// </summary>
        void AddBlow(int type, float left)
        {
            if (count >= MaxEntries) return;
            Entry e = entries[count++];
            e.Icon = null;
            e.Left = left;
            e.Infinite = false;
            e.Debuff = true;
            e.Blow = type;
        }

        // debuff ก่อน แล้วที่มีเวลาก่อนที่ถาวร แล้วเวลาเหลือน้อยก่อน
        void SortEntries()
        {
            // Insertion sort over the filled entries only. Before is strict, so equal entries keep
            // their insertion order. Example: buff (infinite), buff 10s, debuff 3s sorts to debuff
            // 3s, buff 10s, buff (infinite).
            for (int i = 1; i < count; i++)
            {
                Entry e = entries[i];
                int j = i - 1;
                while (j >= 0 && Before(e, entries[j]))
                {
                    entries[j + 1] = entries[j];
                    j--;
                }
                entries[j + 1] = e;
            }
        }

        /// <summary>
        /// The ordering is debuffs before buffs, timed entries before infinite ones, then least
        /// time left first. It returns false on a full tie.
        /// </summary>
        static bool Before(Entry a, Entry b)
        {
            if (a.Debuff != b.Debuff) return a.Debuff;
            if (a.Infinite != b.Infinite) return !a.Infinite;
            return a.Left < b.Left;
        }

        /// <summary>
        /// Cells are centred on the row. Example at scale 1 with 3 shown: step is 33, startX is
        /// -33, and the cells sit at -33, 0 and 33.
        /// </summary>
        void Paint()
        {
            int shown = Mathf.Min(count, MaxCells);

            float step = (IconPx + GapPx) * scale;
            float startX = -(shown - 1) * step * 0.5f;

            for (int i = 0; i < MaxCells; i++)
            {
                Cell c = cells[i];
                if (i >= shown)
                {
                    // Active state is toggled only when it differs, which avoids a SetActive call
                    // on every refresh.
                    if (c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(false);
                    continue;
                }

                Entry e = entries[i];
                if (!c.Root.gameObject.activeSelf) c.Root.gameObject.SetActive(true);
                c.Root.anchoredPosition = new Vector2(startX + i * step, 0f);
                c.Frame.color = e.Debuff ? DebuffFrame : BuffFrame;

                // blow ไม่มี icon — ใช้สีของสถานะที่ 70% พร้อมชื่อย่อ
                if (e.Blow != 0)
                {
                    // When the blow type has no tint, a fixed yellow is used. The tint is darkened
                    // to 70% so the white short name stays readable on top.
                    Color blowTint = RanStateBlow.TintOf(e.Blow) ?? new Color(0.95f, 0.85f, 0.35f);
                    c.Icon.sprite = null;
                    c.Icon.color = new Color(blowTint.r * 0.7f, blowTint.g * 0.7f, blowTint.b * 0.7f, 0.95f);
                    SetText(c.Tag, RanStateBlow.ShortName(e.Blow));
                }
                else
                {
                    // The sprite is reassigned only on change. A fact whose skill has no sprite
                    // gets the grey NoIcon colour instead of white.
                    if (c.Icon.sprite != e.Icon) c.Icon.sprite = e.Icon;
                    c.Icon.color = e.Icon != null ? Color.white : NoIcon;
                    SetText(c.Tag, string.Empty);
                }

                // The last time string is cached per cell so Text.text is written only when the
                // displayed value changes.
                string timeText = e.Infinite ? string.Empty : RemainText(e.Left);
                if (timeText != c.LastTime)
                {
                    c.LastTime = timeText;
                    c.Time.text = timeText;
                }
                // Timed entries with 5 seconds or less left turn the countdown yellow.
                c.Time.color = !e.Infinite && e.Left <= 5f
                    ? new Color(1f, 0.9f, 0.3f)
                    : Color.white;
            }
        }

        static void SetText(Text t, string s)
        {
            if (t.text != s) t.text = s;
        }

        // วินาที หรือเป็นนาทีเมื่อเหลือตั้งแต่ 60 วินาทีขึ้นไป
        static string RemainText(float left)
        {
            if (left <= 0f) return string.Empty;
            if (left >= 60f) return Tr.F("{0}น", Mathf.CeilToInt(left / 60f));
            return Mathf.CeilToInt(left).ToString();
        }

        sealed class Cell
        {
            public RectTransform Root;
            public Image Frame;
            public Image Icon;
            public Text Time;
            public Text Tag;
            /// <summary>
            /// The last time string written to the cell, compared by Paint before writing.
            /// </summary>
            public string LastTime;
        }

        sealed class Entry
        {
            public Sprite Icon;
            public float Left;
            public bool Infinite;
            public bool Debuff;
            /// <summary>
            /// 0 for a buff or debuff fact, otherwise the state-blow type.
            /// </summary>
            public int Blow;
        }
    }
}
