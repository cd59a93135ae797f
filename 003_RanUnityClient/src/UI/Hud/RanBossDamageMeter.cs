/*
 * Shows a top-right HUD panel that ranks up to five damage dealers on a mob, with the mob's name
 * and HP or, once it dies, who receives the drop. Ensure builds the single instance under a
 * canvas, and callers then feed it snapshots through Push, which redraws every row in place. Each
 * Push pushes back a hide deadline that Update checks against unscaled time, so the panel
 * disappears after a quiet spell. The fold state is stored through RanOverlayChrome under the same
 * key as the drag handle, so it is restored on rebuild.
 */
using System;
using System.Globalization;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Mob damage/share panel. One row per top hitter --- share bar, name, raw damage, damage
    /// per second --- plus the boss name and remaining HP in the header, and a gold verdict on who gets
    /// the drop the instant it falls. Dragged by its title bar; the rows never block game clicks.</summary>
    public sealed class RanBossDamageMeter : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure and cleared in OnDestroy; Push does nothing while it is null.
        /// </summary>
        private static RanBossDamageMeter instance;

        public const int Rows = 5;
        /// <summary>
        /// With Inset 4 the panel is 344 px wide, and the body is 22 + 26 * 5 + 5 = 157 px tall.
        /// </summary>
        private const float Width = 336f, HeadH = 22f, BarH = 30f;
        private const float Inset = 4f;
        private const float RowH = 26f;
        private const float Pad = 5f;
        private const float NameX = 24, AmountW = 58, DpsW = 64, DpsX = 260f, AmountX = 198f;
        private const float FoldSize = 24f;
        private const string DragKey = "bossmeter";
        /// <summary>
        /// 198 - 24 - 2 = 172 px: the span from the name column to the damage column, minus a 2 px
        /// gap.
        /// </summary>
        private float NameW => AmountX - NameX - 2f;

        private static readonly Color Ink = new Color(0.92f, 0.93f, 0.96f);
        private static readonly Color Dim = new Color(0.62f, 0.65f, 0.72f);
        private static readonly Color Gold = new Color(1.00f, 0.84f, 0.35f);
        private static readonly Color Mine = new Color(0.40f, 0.95f, 0.55f);

        private GameObject root;
        private RectTransform body;
        private Text title, subtitle, foldLabel;
        private readonly Text[] rank = new Text[Rows], who = new Text[Rows], amount = new Text[Rows], dps = new Text[Rows];
        private readonly Image[] share = new Image[Rows], rowBg = new Image[Rows];
        private readonly string[] whoRaw = new string[Rows];
        private float hideAt;

        public static void Ensure(Transform canvas)
        {
            // A second call is a no-op while the meter exists, so callers may call this on every
            // HUD setup.
            if (instance != null || canvas == null) return;
            var go = new GameObject("BossDamageMeter");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanBossDamageMeter>();
            instance.Build();
        }

        private void Build()
        {
            var font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);

            // Places a label by its top-left corner, with y measured downward from the parent's
            // top edge. The text ignores raycasts and overflows sideways, so long names are
            // trimmed by FitName.
            Text Label(Transform parent, string name, float x, float y, float w, float h, TextAnchor align, Color colour, int size, bool bold = false)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Text));
                go.transform.SetParent(parent, false);
                var r = (RectTransform)go.transform;
                r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1);
                r.anchoredPosition = new Vector2(x, -y);
                r.sizeDelta = new Vector2(w, h);
                var t = go.GetComponent<Text>();
                t.font = font;
                t.fontSize = size;
                t.alignment = align;
                t.color = colour;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                if (bold) t.fontStyle = FontStyle.Bold;
                return t;
            }

            root = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rt = (RectTransform)root.transform;
            // Anchored and pivoted top-right, so the saved layout offset is measured from the
            // canvas's top-right corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(1, 1);
            rt.anchoredPosition = RanHudLayout.Pos("bossMeter");
            rt.sizeDelta = new Vector2(Width + 2 * Inset, BarH + BodyH + Inset);
            var rootImage = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(rootImage, 1f, 0.88f);
            // Only the panel frame takes raycasts; the rows, bars and labels all have raycasting
            // turned off.
            rootImage.raycastTarget = true;

            RanOverlayChrome.TitleBar(rt, BarH);

            var bGo = new GameObject("Body", typeof(RectTransform));
            bGo.transform.SetParent(rt, false);
            body = (RectTransform)bGo.transform;
            body.anchorMin = body.anchorMax = new Vector2(0, 1); body.pivot = new Vector2(0, 1);
            body.anchoredPosition = new Vector2(Inset, -BarH);
            body.sizeDelta = new Vector2(Width, BodyH);

            float titleIndent = RanOverlayChrome.TitleIndent(BarH);
            // The width leaves 34 px at the right end of the title bar.
            title = Label(rt, "Title", titleIndent, Inset + 1, Width + 2 * Inset - titleIndent - 24 - 10, 20, TextAnchor.MiddleLeft, Gold, 17, true);
            RanOverlayChrome.Handle(rt, BarH, 32, DragKey);
            foldLabel = RanOverlayChrome.FoldButton(rt, BarH, FoldSize, font, OnFold);

            subtitle = Label(body, "Sub", Inset + 4, 5, Width - 16, 15, TextAnchor.MiddleLeft, Dim, 13);

            for (int i = 0; i < Rows; i++)
            {
                float y = HeadH + RowH * i;
                var rowGo = new GameObject("Row" + i, typeof(RectTransform), typeof(Image));
                rowGo.transform.SetParent(body, false);
                var rr = (RectTransform)rowGo.transform;
                rr.anchorMin = rr.anchorMax = new Vector2(0, 1); rr.pivot = new Vector2(0, 1);
                rr.anchoredPosition = new Vector2(Inset + 1, -y);
                rr.sizeDelta = new Vector2(Width - 10, RowH - 2);
                rowBg[i] = rowGo.GetComponent<Image>();
                rowBg[i].color = new Color(1, 1, 1, 0.05f);
                rowBg[i].raycastTarget = false;

                // share bar, width set per fraction
                var barGo = new GameObject("Share", typeof(RectTransform), typeof(Image));
                barGo.transform.SetParent(rowGo.transform, false);
                var br = (RectTransform)barGo.transform;
                // Anchored to the row's left middle, so changing only the width grows the bar
                // rightward from the row's start.
                br.anchorMin = br.anchorMax = new Vector2(0, 0.5f); br.pivot = new Vector2(0, 0.5f);
                br.anchoredPosition = Vector2.zero;
                // The bar is 22 px tall inside a 24 px row, centred vertically.
                br.sizeDelta = new Vector2(0, HeadH);
                share[i] = barGo.GetComponent<Image>();
                share[i].color = new Color(0.30f, 0.52f, 0.95f, 0.30f);
                share[i].raycastTarget = false;

                rank[i] = Label(rowGo.transform, "N", 4, 3, 20, 20, TextAnchor.MiddleLeft, Dim, 14);
                who[i] = Label(rowGo.transform, "Who", NameX, 3, NameW, 20, TextAnchor.MiddleLeft, Ink, 15);
                amount[i] = Label(rowGo.transform, "Dmg", AmountX, 3, AmountW, 20, TextAnchor.MiddleRight, Ink, 15);
                dps[i] = Label(rowGo.transform, "Dps", DpsX, 3, DpsW, 20, TextAnchor.MiddleRight, Dim, 14);
            }
            // Restores the saved fold state before first show. The panel then stays hidden until
            // the first Push.
            ApplyFold();
            root.SetActive(false);
        }

        private float BodyH => HeadH + RowH * Rows + Pad;

        private void OnFold()
        {
            // Flips the persisted flag first, so ApplyFold reads the new value.
            RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
            ApplyFold();
        }

        private void ApplyFold()
        {
            if (root == null || body == null) return;
            bool f = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!f);
            // Folded, the panel shrinks to the 30 px title bar and the button offers "+" to expand
            // it.
            if (foldLabel != null) foldLabel.text = f ? "+" : "−";
            ((RectTransform)root.transform).sizeDelta = new Vector2(Width + 2 * Inset, f ? BarH : BarH + BodyH + Inset);
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Seconds without an update before hiding; held longer once the mob is dead.</summary>
        private const float IdleHide = 6f;
        private const float DeadHold = 12f;

        private void Update()
        {
            // Unscaled time keeps the countdown running while the game's time scale is paused or
            // slowed.
            if (root != null && root.activeSelf && Time.unscaledTime >= hideAt)
                root.SetActive(false);
        }

        /// <summary>True when a row is the viewer's. PartyId>0 => matched against the viewer's own party.
        /// PartyId==0 => the individual character, matched by chaNum (<paramref name="mine"/>, 0 when unknown).</summary>
        private static bool IsMine(in Entry e, int mine)
        {
            // A solo row counts as the viewer's only when the viewer's chaNum is known (non-zero)
            // and equal.
            if (e.PartyId == 0) return mine != 0 && e.ChaNum == mine;
            // A party row is matched against the current party id from RanPartyClient.
            return RanPartyClient.PartyId == e.PartyId;
        }

        // ---------------------------------------------------------------- data

        public struct Entry { public int ChaNum; public string Name; public long Damage; public int PartyId; /// <summary>Damage per second shown beside each row, -1 when unknown.</summary>
            /// <summary>
            /// The remaining fields are the character number, display name, total damage, and party
            /// id (0 for a solo character).
            /// </summary>
            public int Dps; }

        /// <summary>Re-render. <paramref name="top"/> already sorted desc by damage.</summary>
        public static void Push(string bossName, int hp, int maxHp, long total, bool dead, int ownerChaNum, Entry[] top, int mine, int regenPerSecond = 0)
        {
            // Snapshots pushed before Ensure has run are dropped, not queued.
            if (instance == null) return;
            instance.Redraw(bossName, hp, maxHp, total, dead, ownerChaNum, top, mine, regenPerSecond);
        }

        private void Redraw(string bossName, int hp, int maxHp, long total, bool dead, int ownerChaNum, Entry[] top, int mine, int regenPerSecond)
        {
            if (root == null) return;
            root.SetActive(true);
            // Each redraw moves the deadline: 6 s while the mob lives, 12 s after it dies, so the
            // drop verdict lingers.
            hideAt = Time.unscaledTime + (dead ? DeadHold : IdleHide);

            // Only the first five entries are shown. A null array gives no rows, and biggest stays
            // 0.
            int count = top != null ? Mathf.Min(top.Length, Rows) : 0;
            // Because top is sorted by descending damage, entry 0 is the largest and serves as the
            // 100% width for the share bars.
            long biggest = count > 0 ? top[0].Damage : 0;

            if (dead)
            {
                string ownerName = null;
                // This is the fallback when the owner is outside the shown rows. A match in the
                // loop replaces it with IsMine, which also counts the viewer's party rows.
                bool ownerIsMine = mine != 0 && ownerChaNum == mine;
                for (int i = 0; i < count; i++)
                    if (top[i].ChaNum == ownerChaNum) { ownerName = ShownName(top[i].Name); ownerIsMine = IsMine(in top[i], mine); break; }
                title.text = Tr.F("{0} — ล้มแล้ว", string.IsNullOrEmpty(bossName) ? Tr.T("บอส") : bossName);
                title.color = Gold;
                // When the owner is not among the shown rows, the subtitle falls back to a generic
                // line saying the top damage dealer gets the drop.
                subtitle.text = ownerName != null ? Tr.F("ของตกเป็นของ {0} (ดาเมจสูงสุด)", ownerName) : Tr.T("ของตกเป็นของผู้ที่ทำดาเมจสูงสุด");
                subtitle.color = ownerIsMine ? Mine : Dim;
            }
            else
            {
                title.text = string.IsNullOrEmpty(bossName) ? Tr.T("บอส") : bossName;
                title.color = Gold;
                // A maxHp of 0 or less gives 0 rather than dividing by zero.
                float pct = maxHp > 0 ? Mathf.Clamp(hp * 100f / maxHp, 0f, 100f) : 0f;
                // 100 only at genuine full; otherwise one tenth of a percent of margin (0.1 floor)
                string shownPct = hp >= maxHp ? "100" : (hp <= 0 ? 0f : Mathf.Max(0.1f, Mathf.Floor(pct * 10f) / 10f)).ToString("0.0");
                // The regen variant appears only when the caller passes a positive rate; the
                // default of 0 gives the plain HP-and-total line.
                subtitle.text = regenPerSecond > 0
                    ? Tr.F("เลือด {0}% · ฟื้น {1}/วิ · รวม {2}", shownPct, Compact(regenPerSecond), Compact(total))
                    : Tr.F("เลือด {0}%  ·  ดาเมจรวม {1}", shownPct, Compact(total));
                subtitle.color = Dim;
            }

            for (int i = 0; i < Rows; i++)
            {
                bool used = i < count;
                // Hiding the row background hides the whole row, because the bar and labels are
                // its children.
                rowBg[i].gameObject.SetActive(used);
                if (!used) continue;

                bool isMine = IsMine(in top[i], mine);
                bool isOwner = dead && top[i].ChaNum == ownerChaNum;

                rank[i].text = (i + 1).ToString();
                rank[i].color = isOwner ? Gold : Dim;
                string nm = top[i].Name ?? string.Empty;
                // Only re-fit when the NAME changes, not every frame.
                if (!string.Equals(whoRaw[i], nm, System.StringComparison.Ordinal))
                {
                    whoRaw[i] = nm;
                    FitName(who[i], nm, NameW);
                }
                // The owner's gold takes precedence over the viewer's green.
                who[i].color = isOwner ? Gold : isMine ? Mine : Ink;

                amount[i].text = Compact(top[i].Damage);
                amount[i].color = who[i].color;
                // A Dps of -1 (unknown) leaves the column blank instead of showing "0/s".
                dps[i].text = top[i].Dps >= 0 ? Compact(top[i].Dps) + "/s" : string.Empty;
                dps[i].color = (isOwner || isMine) ? who[i].color : Dim;

                rowBg[i].color = isMine ? new Color(0.30f, 0.95f, 0.55f, 0.10f) : new Color(1, 1, 1, 0.05f);

                // Bar relative to the largest row.
                float frac = biggest > 0 ? (float)top[i].Damage / biggest : 0f;
                // Example: with the top row at 1000 and this row at 500, frac is 0.5, so the bar
                // is 326 * 0.5 = 163 px wide.
                float px = (Width - 10) * frac;
                ((RectTransform)share[i].transform).sizeDelta = new Vector2(px, HeadH);
                share[i].color = isOwner ? new Color(1f, 0.80f, 0.25f, 0.28f)
                               : isMine ? new Color(0.30f, 0.95f, 0.55f, 0.22f)
                               : new Color(0.30f, 0.52f, 0.95f, 0.26f);
            }
        }

        /// <summary>Swap the Thai party suffix on a name for its translation when the UI is not Thai.</summary>
        private const string PartySuffix = "(ปาร์ตี้)";
        private static string ShownName(string name)
        {
            // The name is returned unchanged in a Thai UI, when empty, or when it lacks the party
            // suffix.
            if (Tr.IsThai || string.IsNullOrEmpty(name) || !name.EndsWith(PartySuffix, System.StringComparison.Ordinal)) return name;
            // Only the trailing suffix is replaced, with its Tr.T translation; the character name
            // before it is kept.
            return name.Substring(0, name.Length - PartySuffix.Length) + Tr.T(PartySuffix);
        }

        private static void FitName(Text t, string name, float maxWidth)
        {
            name = ShownName(name);
            t.text = name;
            // preferredWidth is measured with the label's current font and size, so the check
            // reflects the real rendered width.
            if (t.preferredWidth <= maxWidth) return;
            // Keep the party suffix readable: trim the name part, not the whole string.
            string suffix = Tr.T(PartySuffix);
            string body = name, tail = string.Empty;
            if (name.EndsWith(suffix, System.StringComparison.Ordinal))
            { body = name.Substring(0, name.Length - suffix.Length); tail = suffix; }
            // Shortens one character at a time from the end, adding an ellipsis, until the label
            // fits.
            for (int len = body.Length - 1; len > 0; len--)
            {
                // If the character at the cut point is a low surrogate, cutting there would leave
                // its high surrogate orphaned, so that length is skipped.
                if (char.IsLowSurrogate(body[len])) continue; // don't split a surrogate pair
                t.text = body.Substring(0, len) + "…" + tail;
                if (t.preferredWidth <= maxWidth) return;
            }
            // When not even one character fits, only the ellipsis and the party suffix remain.
            t.text = "…" + tail;
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>1,234,567 -> "1.2M" --- 1 decimal, trailing ".0" trimmed.</summary>
        private static string Compact(long v)
        {
            // Negative input is shown as 0.
            if (v < 0) v = 0;
            if (v < 1000) return v.ToString(CultureInfo.InvariantCulture);
            long div; string suf;
            // Picks the largest unit the value reaches: billions, then millions, then thousands.
            if (v >= 1000000000L) { div = 1000000000L; suf = "B"; }
            else if (v >= 1000000L) { div = 1000000L; suf = "M"; }
            else { div = 1000L; suf = "k"; }
            long whole = v / div;
            // Example: 150,000 gives whole 150, so it shows "150k" with no decimal.
            if (whole >= 100) return whole.ToString(CultureInfo.InvariantCulture) + suf; // no decimal past 3 digits
            // The tenths digit is truncated, not rounded. 1,250,000 gives 12 % 10 = 2, shown as
            // "1.2M". 1,999,999 gives "1.9M". 2,000,000 has tenths 0, so it shows "2M".
            long tenths = (v / (div / 10)) % 10;
            return tenths == 0
                ? whole.ToString(CultureInfo.InvariantCulture) + suf
                : whole.ToString(CultureInfo.InvariantCulture) + "." + tenths + suf;
        }
    }
}
