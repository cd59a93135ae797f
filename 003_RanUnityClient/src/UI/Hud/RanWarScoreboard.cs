/*
 * Shows a small top-5 kill table while the local player is in a clubwar battle zone, and hides it
 * everywhere else. Create builds the whole UI once and leaves the board inactive. Update then
 * polls twice a second and switches the board on or off. Repaint redraws the rows and runs in
 * three cases: when the board turns on, when the header toggle is tapped, and whenever
 * RanClubBattleClient.Changed fires. Repaint merges every war's Board entries, sorts them by kills
 * and trims them to five. The board's position and the folded state persist in PlayerPrefs across
 * sessions.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud;

/// <summary>"KILL POINT LIST" — the live top-5 killers table shown during a clubwar battle.
/// It aggregates every war's board and keeps the five highest. The local player's own rows are
/// tinted; the header folds the list away.
/// </summary>
public sealed class RanWarScoreboard : MonoBehaviour
{
    private const float Width = 240f;
    private const float HeaderH = 30f;
    private const float RowH = 22f;
    private const float Pad = 6f;
    private const float Inset = 3f;
    private const float FoldSize = 26f;
    private const string DragKey = "warscoreboard";
    /// <summary>
    /// Cap on shown rows; entries beyond the fifth-highest kill count are dropped in Repaint.
    /// </summary>
    private const int TopN = 5;
    /// <summary>
    /// PlayerPrefs keys: the X/Y pair restores the board's anchored position in Build, and the
    /// hidden key stores the fold state.
    /// </summary>
    private const string PrefX = "Ran_WarBoard_X";
    private const string PrefY = "Ran_WarBoard_Y";
    private const string PrefHidden = "Ran_WarBoard_Hidden";

    private static readonly Color PlateBack = new Color(0.05f, 0.055f, 0.07f, 0.88f);
    private static readonly Color PlateEdge = new Color(0.55f, 0.57f, 0.62f, 1f);
    private static readonly Color HeaderInk = new Color(1.00f, 0.92f, 0.68f);
    private static readonly Color MineInk = new Color(1.00f, 0.84f, 0.42f);
    private static readonly Color EnemyInk = new Color(0.98f, 0.52f, 0.48f);

    private RectTransform root;                     // "Board" — anchored; hidden off a clubwar map
    private RectTransform body;                     // the kill list; folds away
    private Text headerLabel;
    private Text toggleLabel;
    /// <summary>
    /// Pool of row labels that only ever grows; rows beyond the current entry count are deactivated
    /// rather than destroyed.
    /// </summary>
    private readonly List<Text> lines = new List<Text>();
    private Font font;
    /// <summary>
    /// Unscaled time of the next visibility check, so the zone test runs at most every 0.5 s and is
    /// unaffected by timeScale.
    /// </summary>
    private float nextPoll;

    /// <summary>Builds the panel under <paramref name="parent"/> (the HUD overlay). It shows only
    /// while the local player is in a clubwar battle zone.</summary>
    public static RanWarScoreboard Create(RectTransform parent)
    {
        GameObject host = new GameObject("RanWarScoreboard", typeof(RectTransform));
        host.transform.SetParent(parent, false);
        RanWarScoreboard board = host.AddComponent<RanWarScoreboard>();
        board.Build(host.GetComponent<RectTransform>());
        return board;
    }

    private static bool Hidden
    {
        // Stored as 0/1; a missing key reads as 0, so a fresh install starts expanded. Save is
        // called on every set so the fold survives a restart.
        get => PlayerPrefs.GetInt(PrefHidden, 0) != 0;
        set { PlayerPrefs.SetInt(PrefHidden, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    private void Build(RectTransform host)
    {
        host.anchorMin = Vector2.zero;
        host.anchorMax = Vector2.one;
        host.offsetMin = host.offsetMax = Vector2.zero;      // fill the HUD; place children from corners

        GameObject board = new GameObject("Board", typeof(RectTransform), typeof(Image));
        board.transform.SetParent(host, false);
        root = (RectTransform)board.transform;
        Image back = board.GetComponent<Image>();
        RanOverlayChrome.SkinFrame(back, 1f, 0.88f);
        back.raycastTarget = true;             // sits above the world view

        root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
        root.pivot = new Vector2(1f, 1f);
        // Default spot is 12 px in from the right edge and 260 px down from the top; a saved
        // position replaces it only when both coordinates exist.
        root.anchoredPosition = new Vector2(-12f, -260f);
        if (PlayerPrefs.HasKey(PrefX) && PlayerPrefs.HasKey(PrefY))
        {
            root.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefX), PlayerPrefs.GetFloat(PrefY));
        }
        // Starts at header height only; Repaint resizes it once there is content.
        root.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH);

        // Falls back to an OS Arial font when the shared main font is null.
        font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

        // Header — it is the drag handle and folds the list.
        GameObject head = new GameObject("Header", typeof(RectTransform), typeof(Image));
        head.transform.SetParent(board.transform, false);
        RectTransform headRt = head.GetComponent<RectTransform>();
        headRt.anchorMin = headRt.anchorMax = new Vector2(0f, 1f);
        headRt.pivot = new Vector2(0f, 1f);
        headRt.anchoredPosition = Vector2.zero;
        headRt.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH);
        Image headBar = head.GetComponent<Image>();
        if (!RanHudSkin.SkinTitle(headBar, HeaderH))
        {
            headBar.color = new Color(0.10f, 0.11f, 0.13f, 0.92f);
            RanPartyWindowParts.Outline(headRt, PlateEdge);
        }
        headBar.raycastTarget = true;
        // Makes the header the drag handle that moves the whole board under the key DragKey.
        RanDraggableWindow.Attach(root, headRt, DragKey);

        // The title clears the chrome drawn down the window's edges.
        float titleIndent = Mathf.Max(6f, RanOverlayChrome.TitleIndent(HeaderH));
        // Title width leaves room for the fold button; with the minimum indent of 6 it is 246 − 6
        // − 26 − 8 = 206 px.
        headerLabel = MakeText(headRt, "Title", new Vector2(titleIndent, 0f),
            new Vector2(Width + Inset * 2f - titleIndent - FoldSize - 8f, HeaderH),
            16, HeaderInk, TextAnchor.MiddleLeft, true);
        headerLabel.text = Tr.T("อันดับสังหาร");

        GameObject tog = new GameObject("Toggle", typeof(RectTransform), typeof(Image));
        tog.transform.SetParent(headRt, false);
        RectTransform togRt = tog.GetComponent<RectTransform>();
        togRt.anchorMin = togRt.anchorMax = new Vector2(1f, 0.5f);
        togRt.pivot = new Vector2(1f, 0.5f);
        togRt.anchoredPosition = new Vector2(-4f, 0f);
        togRt.sizeDelta = new Vector2(FoldSize, FoldSize);
        Image togImg = tog.GetComponent<Image>();
        if (!RanHudSkin.SkinButton(togImg, false, 0.55f))
        {
            togImg.color = new Color(1f, 1f, 1f, 0.06f);
        }
        togImg.raycastTarget = true;
        toggleLabel = MakeText(togRt, "T", Vector2.zero, new Vector2(FoldSize, FoldSize),
            16, HeaderInk, TextAnchor.MiddleCenter, true);
        Button toggle = tog.AddComponent<Button>();
        toggle.transition = Selectable.Transition.None;
        // Flips the persisted fold flag and redraws at once rather than waiting for the next
        // Changed event.
        toggle.onClick.AddListener(() => { Hidden = !Hidden; Repaint(); });

        // The kill list below the header; as tall as its rows.
        GameObject bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Image));
        bodyGo.transform.SetParent(root, false);
        body = bodyGo.GetComponent<RectTransform>();
        body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
        body.pivot = new Vector2(0f, 1f);
        // Placed directly under the header, inset 3 px so the plate's edge shows around it.
        body.anchoredPosition = new Vector2(Inset, -HeaderH);
        body.sizeDelta = new Vector2(Width, RowH + Pad * 2f);
        Image glass = bodyGo.GetComponent<Image>();
        // Fully transparent yet still a raycast target, so taps over the list stop at the board.
        glass.color = new Color(0f, 0f, 0f, 0f);
        glass.raycastTarget = true;

        // Starts hidden; Update decides visibility on its first poll.
        root.gameObject.SetActive(false);
        // Any change to war data triggers a repaint; the matching unsubscribe is in OnDestroy.
        RanClubBattleClient.Changed += Repaint;
    }

    /// <summary>
    /// Detaches from the static event so it never calls into a destroyed board.
    /// </summary>
    private void OnDestroy() => RanClubBattleClient.Changed -= Repaint;

    private void Update()
    {
        if (Time.unscaledTime < nextPoll)
        {
            return;
        }
        nextPoll = Time.unscaledTime + 0.5f;
        // Both conditions must hold: an active battle and a current map that counts as a clubwar
        // zone.
        bool show = RanClubBattleClient.InBattle && RanClubBattleClient.IsClubBattleZone(GameSession.MapId);
        if (root.gameObject.activeSelf != show)
        {
            root.gameObject.SetActive(show);
            // Repaint does nothing while the board is inactive, so the rows are drawn here at the
            // moment it appears.
            if (show)
            {
                Repaint();
            }
        }
    }

    private void Repaint()
    {
        // Skips all work while off-screen; the next show triggers a fresh repaint.
        if (root == null || !root.gameObject.activeSelf)
        {
            return;
        }
        bool folded = Hidden;
        toggleLabel.text = folded ? "+" : "−";
        body.gameObject.SetActive(!folded);
        // Folded shrinks the plate to the header bar alone.
        if (folded)
        {
            root.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH);
            return;
        }

        // One kill list across every current war; top five kills, the local player's own rows tinted.
        List<(string name, int kills, bool mine)> entries = new List<(string name, int kills, bool mine)>();
        foreach (RanClubBattleClient.War war in RanClubBattleClient.Wars)
        {
            entries.AddRange(war.Board);
        }
        // Descending by kills, for example 3, 9, 5 becomes 9, 5, 3. List.Sort is unstable, so tied
        // players have no fixed order.
        entries.Sort((first, second) => second.kills.CompareTo(first.kills));
        if (entries.Count > TopN)
        {
            // For example, 8 entries lose the 3 from index 5 onward.
            entries.RemoveRange(TopN, entries.Count - TopN);
        }
        // Keeps at least one line so the no-kills placeholder has a label to use.
        while (lines.Count < Mathf.Max(1, entries.Count))
        {
            lines.Add(MakeLine(lines.Count));
        }

        for (int i = 0; i < lines.Count; i++)
        {
            bool used = i < entries.Count || (entries.Count == 0 && i == 0);
            lines[i].gameObject.SetActive(used);
            if (!used)
            {
                continue;
            }
            if (entries.Count == 0)
            {
                lines[i].text = Tr.T("ยังไม่มีการสังหาร");
                lines[i].color = new Color(0.75f, 0.78f, 0.82f);
                continue;
            }
            (string name, int kills, bool mine) = entries[i];
            // Renders as, for example, "1. Name   12", with rank starting at 1.
            lines[i].text = string.Format("{0}. {1}   {2}", i + 1, name, kills);
            lines[i].color = mine ? MineInk : EnemyInk;
        }
        // Height follows the row count, at least one. With 5 rows the body is 22·5 + 12 = 122 and
        // the plate is 30 + 110 + 12 + 3 = 155.
        int n = Mathf.Max(1, entries.Count);
        body.sizeDelta = new Vector2(Width, RowH * n + Pad * 2f);
        root.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH + RowH * n + Pad * 2f + Inset);
    }

    /// <summary>
    /// Row i sits Pad + i·RowH below the body top; row 2 is at 6 + 44 = 50 px.
    /// </summary>
    private Text MakeLine(int index) => MakeText(body, "Line" + index, new Vector2(Pad, Pad + index * RowH),
        new Vector2(Width - Pad * 2f, RowH), 16, Color.white, TextAnchor.MiddleLeft, true);

    private Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size,
        int fontSize, Color ink, TextAnchor align, bool bold)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.pivot = new Vector2(0f, 1f);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        // Callers give y as a downward offset from the top-left, so it is negated for Unity's
        // upward y.
        rt.anchoredPosition = new Vector2(pos.x, -pos.y);
        rt.sizeDelta = size;
        Text text = go.GetComponent<Text>();
        text.font = font;
        text.fontSize = fontSize;
        text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        text.alignment = align;
        text.color = ink;
        // Overflow in both directions, so long names are neither wrapped nor cut off by the row
        // rect.
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // Labels take no clicks, so taps reach the header, toggle or body beneath them.
        text.raycastTarget = false;
        Shadow shadow = go.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
        shadow.effectDistance = new Vector2(1.2f, -1.2f);
        return text;
    }
}
