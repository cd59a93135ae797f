using RanUnityClient.World;
using static RanUnityClient.Network.GameSession;
using RanUnityClient.UI;
using RanUnityClient.UI.Localization;
using RanUnityClient.UI.Theme;
using RanUnityClient.UI.Controls;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace RanUnityClient.UI.Hud
{
/// <summary>
/// Click an item icon to open that item's details. One component covers every slot kind via a
/// (mainId, subId) pair; a bag item goes through its live OwnedItem so the panel shows its real
/// state (grade/refine/rank/option). It sits on the icon <see cref="Image"/> inside the slot button,
/// asks the icon to hit-test, and handles the pointer there so the slot behind it doesn't also fire.
/// One panel, shared.
/// </summary>
public sealed class RanItemPeek : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    /// <summary>
    /// Reuses the peek already on the icon, or adds one, so repeated Set calls never stack
    /// components. A null icon returns null.
    /// </summary>
    public static RanItemPeek On(Image icon)
    {
        if (icon == null) return null;
        icon.raycastTarget = true;                       // otherwise nothing raycasts on the icon and we never see the pointer
        var p = icon.GetComponent<RanItemPeek>();
        return p != null ? p : icon.gameObject.AddComponent<RanItemPeek>();
    }

    /// <summary>Attach to this icon and record which item it shows (so the info panel can open it). A (-1,-1) pair clears it.</summary>
    public static void Set(Image icon, int mainId, int subId)
    {
        RanItemPeek p = On(icon);
        if (p == null) return;
        p.mid = mainId; p.sid = subId;
        p.hasOwned = false;
    }

    /// <summary>As <see cref="Set"/>, but from a bag <b>instance</b> — the panel shows its live state
    /// (grade / refine marks / gender / rank / option).</summary>
    public static void Set(Image icon, OwnedItem item)
    {
        RanItemPeek p = On(icon);
        if (p == null) return;
        // Only a non-empty instance is shown live. With Count 0 the click falls back to the plain
        // (mainId, subId) display.
        p.owned = item; p.hasOwned = item.Count > 0;
        p.mid = item.MainId; p.sid = item.SubId;
    }

    public static void Clear(Image icon)
    {
        RanItemPeek p = icon != null ? icon.GetComponent<RanItemPeek>() : null;
        if (p == null) { return; }
        p.mid = p.sid = -1;
        p.hasOwned = false;
    }

    private int mid = -1, sid = -1;
    private OwnedItem owned;
    private bool hasOwned;

    /// <summary>
    /// These empty down/up handlers make the icon the press target, so uGUI sends the click here
    /// and not to the slot button behind it.
    /// </summary>
    public void OnPointerDown(PointerEventData e) { }
    public void OnPointerUp(PointerEventData e) { }

    public void OnPointerClick(PointerEventData e)
    {
        // Right or middle clicks and the release that ends a drag never open the panel.
        if (e.button != PointerEventData.InputButton.Left || e.dragging) { return; }
        // A -1 id means the icon was cleared by Clear or by Set with (-1,-1).
        if (mid < 0 || sid < 0) { return; }
        if (RanItemTable.Get(mid, sid) == null) { return; }         // unknown id — nothing useful to show
        if (windows == null) { windows = FindAnyObjectByType<RanHudWindows>(); }
        if (windows == null) { return; }
        if (hasOwned) windows.ItemInfo.Display(owned);
        else          windows.ItemInfo.Display(mid, sid, true);
    }

    /// <summary>
    /// Shared by every peek. A destroyed window compares equal to null, so the lookup runs again
    /// after a scene change.
    /// </summary>
    private static RanHudWindows windows;
}
}
