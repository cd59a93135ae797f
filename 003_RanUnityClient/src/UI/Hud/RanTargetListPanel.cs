/*
 * Lists nearby monsters or other players in a fixed pool of six rows, switched by two tabs, and
 * targets whatever a row is tapped on. Each redraw first rebuilds both lists from scratch around
 * the local player, within the combat controller's cycle range, so both tab counts stay current
 * while only one list is drawn. A redraw runs on a half-second timer from Update, on a tab change,
 * after a pick and when the panel is shown. Rows store only an id, which Pick uses on a tap. The
 * panel starts inactive, and Update runs only while it is active, so hiding it stops the refresh.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The dock's Target panel, in the quest tracker's place: the living monsters and the other
    /// players around the character, nearest first, under two tabs ("Monsters (n)", "Players (n)").
    /// Tapping a row targets it; the held target's row is lit. The dock shows and hides it
    /// (<see cref="SetShown"/>).
    /// </summary>
    public sealed class RanTargetListPanel : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy only while it still refers to this panel.
        /// </summary>
        public static RanTargetListPanel Instance { get; private set; }

        /// <summary>
        /// Design units that Create scales: six rows of 32 under a 34-unit tab strip, plus 6, make
        /// the panel 232 units tall at scale 1.
        /// </summary>
        private const float Width = 300f, TabH = 34f, RowH = 32f;
        private const int MaxRows = 6;
        private const float RefreshSeconds = 0.5f;
        /// <summary>How far the list looks when the combat controller gives no acquire range.</summary>
        private const float DefaultRange = 60f;

        private static readonly Color Back = new Color(0.06f, 0.07f, 0.09f, 0.72f);
        private static readonly Color TabOn = new Color(0.3f, 0.42f, 0.62f, 0.95f);
        private static readonly Color TabOff = new Color(0.17f, 0.18f, 0.23f, 0.95f);
        private static readonly Color RowHeld = new Color(0.55f, 0.16f, 0.14f, 0.85f);
        private static readonly Color RowPlain = new Color(0f, 0f, 0f, 0.25f);

        private sealed class Row
        {
            public GameObject Root;
            public Image Back;
            public Text Text;
            public int Id;
        }

        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Buffers that Collect clears and refills on every redraw instead of allocating new lists.
        /// </summary>
        private readonly List<WorldNet.MobListEntry> mobs = new List<WorldNet.MobListEntry>();
        /// <summary>
        /// Players are kept with their flat squared distance so they can be sorted without square
        /// roots.
        /// </summary>
        private readonly List<(float sqr, RemotePlayer player)> players = new List<(float sqr, RemotePlayer player)>();
        private Image mobTab, playerTab;
        private Text mobTabText, playerTabText;
        /// <summary>
        /// Which tab is drawn; false shows the monsters.
        /// </summary>
        private bool showPlayers;
        private float scale = 1f;
        private float nextRefresh;

        public static RanTargetListPanel Create(RectTransform parent, float hudScale)
        {
            var go = new GameObject("RanTargetListPanel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Takes the quest tracker's anchor and position, so the panel fills that slot.
            Vector2 anchor = RanHudLayout.AnchorOf("questTracker");
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = RanHudLayout.Pos("questTracker") * hudScale;
            rt.sizeDelta = new Vector2(Width, TabH + MaxRows * RowH + 6f) * hudScale;
            var back = go.GetComponent<Image>();
            back.color = Back;
            back.raycastTarget = true;

            var panel = go.AddComponent<RanTargetListPanel>();
            panel.scale = hudScale;
            panel.mobTab = panel.Tab(rt, "Monsters", 0f, false, out panel.mobTabText);
            panel.playerTab = panel.Tab(rt, "Players", Width * 0.5f, true, out panel.playerTabText);
            for (int i = 0; i < MaxRows; i++) panel.rows.Add(panel.BuildRow(rt, i));
            Instance = panel;
            // Starts hidden; SetShown activates it and redraws it at once.
            go.SetActive(false);
            return panel;
        }

        public void SetShown(bool on)
        {
            if (gameObject.activeSelf != on) gameObject.SetActive(on);
            if (on) Redraw();
        }

        private Image Tab(RectTransform parent, string name, float x, bool playersTab, out Text label)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // Tabs split the width in half with 2 units of margin on each side; at scale 1 the
            // players tab starts at x 152 and each tab is 146 wide.
            rt.anchoredPosition = new Vector2(x + 2f, -2f) * scale;
            rt.sizeDelta = new Vector2(Width * 0.5f - 4f, TabH - 4f) * scale;
            var image = go.GetComponent<Image>();
            image.raycastTarget = true;
            label = Label(rt, 15f);
            label.alignment = TextAnchor.MiddleCenter;
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Each tab sets the mode it was built with, so tapping the active tab only redraws.
            button.onClick.AddListener(() => { showPlayers = playersTab; Redraw(); });
            return image;
        }

        private Row BuildRow(RectTransform parent, int index)
        {
            var go = new GameObject("Row" + index, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // Rows start 2 units below the tab strip and repeat every 32 units; each row is 2
            // units shorter than its slot, which leaves a gap.
            rt.anchoredPosition = new Vector2(3f, -(TabH + 2f + index * RowH)) * scale;
            rt.sizeDelta = new Vector2(Width - 6f, RowH - 2f) * scale;
            var back = go.GetComponent<Image>();
            back.raycastTarget = true;
            var row = new Row { Root = go, Back = back, Text = Label(rt, 15f) };
            row.Text.alignment = TextAnchor.MiddleLeft;
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Pick(row));
            go.SetActive(false);
            return row;
        }

        private Text Label(RectTransform parent, float size)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Margins of 6 units on each side, scaled; the font size is kept at 8 or above.
            rt.offsetMin = new Vector2(6f * scale, 0f);
            rt.offsetMax = new Vector2(-6f * scale, 0f);
            var text = go.GetComponent<Text>();
            text.font = RanFont.Main;
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private void Pick(Row row)
        {
            CombatController combat = CombatController.Instance;
            // An id of 0 marks an unused row, so a tap on it does nothing; the current tab decides
            // whether the id goes to player or monster targeting.
            if (combat == null || row.Id == 0) return;
            if (showPlayers) combat.SelectPlayerTarget(row.Id);
            else combat.SelectTarget(row.Id);
            // Redraws at once so the lit row follows the new target.
            Redraw();
        }

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            Redraw();
        }

        private void Redraw()
        {
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            Collect();
            mobTabText.text = Tr.F("มอนสเตอร์ ({0})", mobs.Count);
            playerTabText.text = Tr.F("ตัวละคร ({0})", players.Count);
            mobTab.color = showPlayers ? TabOff : TabOn;
            playerTab.color = showPlayers ? TabOn : TabOff;

            CombatController combat = CombatController.Instance;
            int heldId = combat != null ? combat.TargetGaeaId : 0;
            bool heldPlayer = combat != null && combat.TargetIsPlayer;
            int count = showPlayers ? players.Count : mobs.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                if (i >= count)
                {
                    row.Id = 0;
                    if (row.Root.activeSelf) row.Root.SetActive(false);
                    continue;
                }
                if (showPlayers)
                {
                    RemotePlayer p = players[i].player;
                    row.Id = p.ChaNum;
                    row.Text.text = "Lv." + p.Level + " " + p.DisplayName;
                }
                else
                {
                    WorldNet.MobListEntry m = mobs[i];
                    row.Id = m.GaeaId;
                    // Rounding up keeps any monster with HP left above 0%: 1 HP of 1000 shows 1%,
                    // and a MaxHp of 0 shows 0%.
                    int pct = m.MaxHp > 0 ? Mathf.CeilToInt(100f * m.Hp / m.MaxHp) : 0;
                    row.Text.text = "Lv." + m.Level + " " + m.Name + "  " + pct + "%";
                }
                // A row is lit only when its id matches the held target and the target's kind
                // matches the tab, so a monster and a player with the same number are not mixed
                // up.
                row.Back.color = row.Id == heldId && heldPlayer == showPlayers ? RowHeld : RowPlain;
                if (!row.Root.activeSelf) row.Root.SetActive(true);
            }
        }

        /// <summary>Both lists, nearest first, within the combat controller's acquire range.</summary>
        private void Collect()
        {
            mobs.Clear();
            players.Clear();
            PlayerMovement self = PlayerMovement.LocalPlayer;
            // Without a local player both lists stay empty and the tabs show 0.
            if (self == null) return;
            Vector3 from = self.transform.position;
            // The range falls back to 60 units when there is no combat controller.
            float range = CombatController.Instance != null ? CombatController.Instance.CycleRange : DefaultRange;
            // Monsters come from the world net already sorted; without it the monster list stays
            // empty.
            WorldNet.Instance?.CollectAliveMobsSorted(from, range, false, mobs);
            RemotePlayerManager manager = RemotePlayerManager.Instance;
            if (manager == null) return;
            // Squared distances are compared so no square root is needed per player; range 60
            // gives 3600.
            float maxSqr = range * range;
            foreach (KeyValuePair<int, RemotePlayer> pair in manager.All)
            {
                RemotePlayer p = pair.Value;
                // Null, parked and inactive remote players are skipped.
                if (p == null || p.IsParked || !p.gameObject.activeSelf) continue;
                Vector3 d = p.transform.position - from;
                // Height is dropped, so a player counts by ground distance only, even on a ledge
                // above.
                d.y = 0f;
                if (d.sqrMagnitude > maxSqr) continue;
                players.Add((d.sqrMagnitude, p));
            }
            // Nearest first; Redraw shows only the first six, but the tab count uses the whole
            // list.
            players.Sort((a, b) => a.sqr.CompareTo(b.sqr));
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
