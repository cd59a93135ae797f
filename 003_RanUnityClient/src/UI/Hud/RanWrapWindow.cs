/*
 * Runs the wrap/unbind picker for the wrapper item the player is holding. Open stores the wrapper,
 * subscribes once to inventory and item-action events, and builds the list. Refresh rebuilds every
 * row from the bag, applying the wrapper's eligibility rules. Tapping a row opens a confirm
 * dialog, and confirming sends the wrap request and sets the waiting flag. That flag is cleared by
 * a server answer, by any inventory change, or by a 5 s timeout. On each inventory change the
 * wrapper is looked up again by Guid; the dialog closes if it is gone and otherwise rebuilds the
 * list.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud;

/// <summary>The "ห่อไอเทม" dialog, opened from a held wrapper (900:131 is the unbind card). Lists
/// the bag items that are wrappable (or, for the unbind card, the BOUND ones) that are not wrapped and
/// are not themselves the wrapper — a plain, single-column, scrollable picklist.
/// </summary>
public sealed class RanWrapWindow : RanAtlasWindow
{
    /// <summary>
    /// Layout sizes in design units; row heights, spacing and fonts are multiplied by Scale where
    /// they are applied.
    /// </summary>
    private static class Design
    {
        public const float Width = 300f, Height = 360f;
        public const float Pad = 8f, HeadH = 44f, RowH = 44f, Icon = 34f;
    }

    private static readonly Color GroundBack = new Color(0.06f, 0.065f, 0.08f, 0.98f);
    private static readonly Color RowBack = new Color(0.12f, 0.125f, 0.14f, 1f);
    private static readonly Color RowEdge = new Color(0.30f, 0.32f, 0.36f, 1f);
    private static readonly Color TextOn = new Color(0.93f, 0.93f, 0.95f);
    private static readonly Color TextDim = new Color(0.55f, 0.57f, 0.62f);

    private Text headName;
    private Image headIcon;
    private Text empty;
    private RectTransform listContent;
    private readonly List<GameObject> rowPool = new List<GameObject>();
    private GameSession.OwnedItem wrapper;
    /// <summary>
    /// True between sending a wrap request and its resolution; while set, rows refuse to open a new
    /// confirm.
    /// </summary>
    private bool waiting;
    /// <summary>
    /// Guards against subscribing more than once, however often Open is called on this instance.
    /// </summary>
    private bool hooked;
    private float waitingSince;
    /// <summary>
    /// Seconds after which an unanswered request stops blocking the dialog.
    /// </summary>
    private const float WaitTimeout = 5f;

    protected override string Title => Tr.T("ห่อไอเทม");

    protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

    protected override float BackdropAlpha => 0.35f;

    protected override float HeightFraction => 0.62f;

    protected override float MaxScreenFraction => 0.8f;

    protected override void BuildContent()
    {
        // The solid ground the list sits on.
        Image ground = Place(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height))
            .gameObject.AddComponent<Image>();
        ground.color = GroundBack;
        ground.raycastTarget = true;

        // Wrapper row: the held wrapper's icon + name.
        RectTransform head = Place(Body, "Wrapper", new Vector4(Design.Pad, Design.Pad,
            Design.Width - Design.Pad * 2f, Design.HeadH));
        Image headImg = head.gameObject.AddComponent<Image>();
        headImg.color = RowBack;
        headImg.raycastTarget = false;
        RanPartyWindowParts.Outline(head, RowEdge);
        RectTransform iconRt = Place(head, "Icon", new Vector4(5f, 5f, Design.Icon, Design.Icon));
        headIcon = iconRt.gameObject.AddComponent<Image>();
        headIcon.preserveAspect = true;
        headIcon.raycastTarget = false;
        // The name fills the row right of the icon: 300 − 16 − 54 = 230 px wide.
        headName = TextAt(head, "Name", new Vector4(46f, 0f, Design.Width - Design.Pad * 2f - 54f, Design.HeadH),
            string.Empty, TextAnchor.MiddleLeft, TextOn);
        // Font follows the window scale but never drops below 9.
        headName.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
        headName.fontStyle = FontStyle.Bold;

        // Scrollable FLAT list below that row.
        float listTop = Design.Pad + Design.HeadH + Design.Pad;
        RectTransform listRt = Place(Body, "List", new Vector4(Design.Pad, listTop,
            Design.Width - Design.Pad * 2f, Design.Height - listTop - Design.Pad));
        // Clips rows scrolled outside the list area.
        listRt.gameObject.AddComponent<RectMask2D>();

        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(listRt, false);
        listContent = content.GetComponent<RectTransform>();
        listContent.anchorMin = new Vector2(0f, 1f);
        listContent.anchorMax = new Vector2(1f, 1f);
        listContent.pivot = new Vector2(0.5f, 1f);
        listContent.offsetMin = Vector2.zero;
        listContent.offsetMax = Vector2.zero;
        VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
        // The layout group sets row widths; row heights come from each row's LayoutElement.
        vlg.childControlWidth = true;
        vlg.childControlHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        vlg.spacing = 3f * Scale;
        ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
        // Grows the content to the total row height so the ScrollRect has something to scroll.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = listRt.gameObject.AddComponent<ScrollRect>();
        listRt.gameObject.AddComponent<RanScrollDragSurface>();   // drags off a row's hit area drive the scroll
        scroll.content = listContent;
        scroll.viewport = listRt;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped stops scrolling past the first or last row.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 20f;

        // Overlaid at the top of the list area and shown only when no row qualifies.
        empty = TextAt(Body, "Empty", new Vector4(Design.Pad, listTop + 20f,
            Design.Width - 16f, 24f), Tr.T("ไม่มีไอเทมที่ห่อได้ในกระเป๋า"),
            TextAnchor.MiddleCenter, TextDim);
        empty.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
        empty.gameObject.SetActive(false);
    }

    public void Open(GameSession.OwnedItem heldWrapper)
    {
        wrapper = heldWrapper;
        // Reopening clears any stale wait so the new list is usable immediately.
        waiting = false;
        if (!hooked)
        {
            hooked = true;
            GameSession.ItemsChanged += OnItemsChanged;
            WorldNet.ItemActionAnswered += OnAnswered;
        }
        // Refresh runs before Show and may Hide at once if the item is not a wrapper.
        Refresh();
        Show();
    }

    private void OnDestroy()
    {
        // Unsubscribes only when Open actually subscribed.
        if (!hooked)
        {
            return;
        }
        GameSession.ItemsChanged -= OnItemsChanged;
        WorldNet.ItemActionAnswered -= OnAnswered;
    }

    private void Update()
    {
        // Unscaled time, so the timeout still runs while the game is paused or slowed.
        if (waiting && Time.unscaledTime - waitingSince > WaitTimeout)
        {
            waiting = false;   // server never answered — don't leave the dialog disabled
        }
    }

    private void OnAnswered(int code)
    {
        // Answers arriving while the dialog is closed are ignored.
        if (!IsOpen)
        {
            return;
        }
        // Any other answer code leaves the waiting flag as it is.
        if (code == 34 || code == 35 || code == 36)   // success / nothing-to-wrap / failed
        {
            waiting = false;   // the inventory refresh follows; rebuild the picklist from it
        }
    }

    private void OnItemsChanged()
    {
        if (!IsOpen)
        {
            return;
        }
        // Any inventory update ends the wait, even if no answer code arrived.
        waiting = false;
        // The wrapper itself may have been consumed — close rather than leave a
        // dialog pointing at a slot the server no longer has.
        bool stillThere = false;
        foreach (GameSession.OwnedItem owned in GameSession.Bag)
        {
            // Matches by Guid with a positive count and keeps the bag's current entry, so the
            // header count stays up to date.
            if (owned.Guid == wrapper.Guid && owned.Count > 0)
            {
                wrapper = owned;
                stillThere = true;
                break;
            }
        }
        if (!stillThere)
        {
            Hide();
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        // The definition is looked up again on every refresh; a missing or non-wrapper definition
        // closes the dialog.
        RanItemTable.Item wrapDef = RanItemTable.Get(wrapper.MainId, wrapper.SubId);
        if (wrapDef == null || !wrapDef.IsWrapper)
        {
            Hide();
            return;
        }
        headIcon.sprite = wrapDef.Icon;
        headIcon.enabled = headIcon.sprite != null;
        RanItemPeek.Set(headIcon, wrapper);
        headName.text = $"{wrapDef.Name} x{wrapper.Count}";

        // Rows are rebuilt from scratch on every refresh rather than updated in place.
        foreach (GameObject go in rowPool)
        {
            Destroy(go);
        }
        rowPool.Clear();

        float rowW = Design.Width - Design.Pad * 2f;
        int rows = 0;
        // The unbind card switches the filter from "box-wrappable" to "bound".
        bool unbindCard = wrapper.MainId == 900 && wrapper.SubId == 131;
        foreach (GameSession.OwnedItem owned in GameSession.Bag)
        {
            if (owned.Count <= 0 || owned.Guid == wrapper.Guid || owned.IsWrapped)
            {
                continue;   // never the wrapper, never an already-wrapped item
            }
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            // Bag items with no table entry never appear.
            if (def == null)
            {
                continue;
            }
            if (unbindCard)
            {
                // The unbind card: only a BOUND item may have its binding removed.
                if (!owned.IsBound)
                {
                    continue;
                }
            }
            else
            {
                // A normal wrapper needs a box-wrappable item and excludes pet cards.
                if (!def.IsBoxWrappable || def.IsPetCard)
                {
                    continue;
                }
                // A costume look applied to the item must also be wrappable. A look whose
                // definition is missing does not exclude the item.
                if (owned.DisguiseMid > 0)
                {
                    RanItemTable.Item disguised = RanItemTable.Get(owned.DisguiseMid, owned.DisguiseSid);
                    if (disguised != null && !disguised.IsBoxWrappable)
                    {
                        continue;   // a costume that is itself unwrappable can't be boxed either
                    }
                }
            }
            // A per-row copy that the tap handler and the confirm dialog capture.
            GameSession.OwnedItem target = owned;
            GameObject row = new GameObject("Row" + rows, typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            LayoutElement le = row.AddComponent<LayoutElement>();
            // Fixed row height, 44 at a Scale of 1; the min and preferred values match so the
            // layout cannot squeeze it.
            le.preferredHeight = Design.RowH * Scale;
            le.minHeight = Design.RowH * Scale;
            Image bg = row.AddComponent<Image>();
            bg.color = RowBack;
            bg.raycastTarget = true;
            RanPartyWindowParts.Outline(row.GetComponent<RectTransform>(), RowEdge);
            RectTransform rowRt = row.GetComponent<RectTransform>();
            RectTransform iconRt = Place(rowRt, "Icon", new Vector4(5f, 5f, Design.Icon, Design.Icon));
            Image icon = iconRt.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;   // clicks go to the row behind it
            icon.sprite = def.Icon;
            icon.enabled = icon.sprite != null;
            RanItemPeek.Set(icon, target);
            // The name uses the graded display name and is 284 − 54 = 230 px wide.
            Text nameText = TextAt(rowRt, "Name", new Vector4(46f, 3f, rowW - 34f - 20f, 20f),
                RanItemCustom.GradedName(def, target), TextAnchor.MiddleLeft, TextOn);
            nameText.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            nameText.fontStyle = FontStyle.Bold;
            // The rank colour by item level replaces the default text colour.
            nameText.color = RanItemColors.Rank(def.Level);
            TextAt(rowRt, "Count", new Vector4(46f, 23f, rowW - 34f - 20f, 18f), $"x{target.Count}",
                TextAnchor.MiddleLeft, TextDim).fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * Scale));
            RanHudButton hot = row.AddComponent<RanHudButton>();
            hot.Id = "wrap_row" + rows;
            hot.Init(bg, null, null);
            hot.Released += () =>
            {
                // Picking one shows a confirm popup before anything is sent; the request stays
                // blocked until the server answers so a double-tap cannot wrap twice.
                if (waiting)
                {
                    // Tells the player a request is still pending instead of silently ignoring the
                    // tap.
                    RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังรอเซิร์ฟเวอร์..."));
                    return;
                }
                if (WorldNet.Instance == null)
                {
                    return;
                }
                // Both Guids are read at tap time and captured for the confirm callback.
                long targetGuid = target.Guid;
                long wrapperGuid = wrapper.Guid;
                RanConfirmDialog.Request rq = new RanConfirmDialog.Request
                {
                    Title = unbindCard ? Tr.Pick("ยืนยันปลดผูกไอเทม", "Confirm unbind") : Tr.T("ยืนยันห่อไอเทม"),
                    Item = target, ShowItem = true,
                    Change = unbindCard
                        ? Tr.Pick("ผูกติดตัว  →  ซื้อขาย/แลกได้", "Bound  →  Tradeable")
                        : Tr.T("ปกติ  →  ห่อของขวัญ"),
                    ConfirmLabel = unbindCard ? Tr.Pick("ปลดผูก", "Unbind") : Tr.T("ห่อ"),
                    OnConfirm = () =>
                    {
                        // Checked again because a request may have been sent, or the connection
                        // lost, while the popup was open.
                        if (waiting || WorldNet.Instance == null)
                        {
                            return;
                        }
                        // Set before sending so a second confirm in the same frame is already
                        // blocked.
                        waiting = true;
                        waitingSince = Time.unscaledTime;
                        WorldNet.Instance.SendWrapItem(targetGuid, wrapperGuid);
                    },
                };
                // Shows the wrapper being consumed and how many are left.
                rq.Line(Tr.F("ใช้ {0} x1 (มี {1})", wrapDef.Name, wrapper.Count));
                rq.Note = unbindCard
                    ? Tr.Pick("ใช้บัตร 1 ใบ ไอเทมจะไม่ผูกติดตัวอีก", "Uses 1 card; the item will no longer be bound")
                    : Tr.T("แกะห่อแล้วจะห่อกลับไม่ได้ ถ้าไม่มีกระดาษห่อใบใหม่");
                RanConfirmDialog.Show(rq);
            };
            rowPool.Add(row);
            rows++;
        }

        // The empty-state text is visible exactly when no row was built.
        empty.gameObject.SetActive(rows == 0);
    }
}
