/*
 * Runs an item refund as a two-step exchange with the server: Ask sends a quote request for a bag
 * item (keyed by its Guid) or a mail row (keyed by its PostId), the answer arrives through
 * RanItemMallClient.RefundAnswered, and a successful quote opens a confirm dialog whose button
 * sends Confirm. All state is static and allows one request in flight at a time; the wait fields
 * record which op, source and key that request was so answers can be matched to it. A hidden
 * Runner object ticks every frame to time out an unanswered request. A successful confirm updates
 * local views and raises Done; any refusal is turned into a message from its code.
 */
using System;
using RanUnityClient.World;
using RanUnityClient.Network;
using static RanUnityClient.Network.GameSession;
using RanUnityClient.UI;
using RanUnityClient.UI.Localization;
using RanUnityClient.UI.Theme;
using RanUnityClient.UI.Controls;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{

/// <summary>
/// Returning a shop item for points. Ask first, show what comes back plus what gets lost, then
/// confirm; the server checks the rules and answers. On a successful answer a mail row is removed
/// from view immediately and <see cref="Done"/> is raised so the source can be dropped.
/// </summary>
public static class RanItemRefund
{
    /// <summary>
    /// Measured against unscaled time, so a paused or slowed game does not stretch it; after this
    /// many seconds with no answer, Tick drops the pending request.
    /// </summary>
    private const float TimeoutSeconds = 8f;

    private const byte GenTypeMallBuy = 2;
    private const byte GenTypeMallTopup = 13;
    private const int PostClassItem = 1;

    /// <summary>
    /// Source and op are sent with every request and echoed in the answer, where OnAnswer compares
    /// them with the pending request.
    /// </summary>
    private const byte RefundSourceBag = 1;
    private const byte RefundSourceMail = 2;
    private const byte RefundOpAsk = 1;
    private const byte RefundOpConfirm = 2;

    private const byte BuyCurrencyReal = 1;
    private const byte BuyCurrencyBattle = 2;
    private const byte BuyCurrencyCoin = 3;

    private const byte RefundErrNoGrant = 1;
    private const byte RefundErrNotShopItem = 2;
    private const byte RefundErrProductNotRefundable = 3;
    private const byte RefundErrOutsideWindow = 4;
    private const byte RefundErrWrongCharacter = 5;
    private const byte RefundErrChanged = 6;
    private const byte RefundErrWorn = 7;
    private const byte RefundErrAlreadyRefunded = 8;
    private const byte RefundErrOfferType = 9;
    private const byte RefundErrRefundState = 10;
    private const byte RefundErrCountLimit = 11;
    private const byte RefundErrItemNotFound = 12;
    private const byte RefundErrServerBusy = 13;
    private const byte RefundErrNoProductMap = 14;
    private const byte RefundErrWorld2Battle = 15;

    /// <summary>
    /// Sub-codes that arrive in Arg1 only alongside RefundErrRefundState.
    /// </summary>
    private const long RefundStateNpcTrade = 1;
    private const long RefundStateGatheringPc = 2;
    private const long RefundStateDead = 3;
    private const long RefundStateWorldBattle = 4;

    /// <summary>
    /// One pending request at a time: waiting gates both Ask and Confirm, and waitOp, waitSource
    /// and waitKey identify that request.
    /// </summary>
    private static bool waiting;
    private static float waitingSince;
    private static byte waitOp;
    private static byte waitSource;
    private static long waitKey;
    /// <summary>
    /// Kept from Ask until the quote arrives so the confirm dialog can show the live instance
    /// rather than a bare id.
    /// </summary>
    private static OwnedItem askedItem;
    /// <summary>
    /// Guards the event subscription so OnAnswer is attached once; a second subscription would
    /// handle each answer twice.
    /// </summary>
    private static bool subscribed;
    private static Runner runner;

    // Only items bought in the item mall can be returned, so other genTypes are filtered out
    // before the row is offered.
    private static bool IsShopGen(byte genType)
    {
        return genType == GenTypeMallBuy || genType == GenTypeMallTopup;
    }

    /// <summary>True when this bag item can even be offered a refund (count, shop origin, not wrapped).</summary>
    public static bool CanOfferBag(OwnedItem owned)
    {
        // A bag refund is keyed by Guid, so an item without one cannot be asked about at all.
        return owned.Count > 0 && owned.HasGuid && !owned.IsWrapped && IsShopGen(owned.GenType);
    }

    /// <summary>True when this mail row can even be offered a refund.</summary>
    public static bool CanOfferMail(RanPostClient.PostRow row)
    {
        // A mail row qualifies only while its item is still attached and not yet taken.
        return row != null && row.PostClass == PostClassItem
               && row.HasItem && !row.ItemTaken && IsShopGen(row.Item.GenType);
    }

    /// <summary>
    /// Raised only from ShowDone, that is, after a successful Confirm answer.
    /// </summary>
    public static event Action<byte, long> Done;       // (source, key) once a refund actually went through
    public static bool Waiting { get { return waiting; } }

    public static void AskBag(OwnedItem owned)
    {
        // No Guid means no key to send, so the call does nothing.
        if (!owned.HasGuid) { return; }
        Ask(RefundSourceBag, owned.Guid, owned);
    }

    public static void AskMail(RanPostClient.PostRow row)
    {
        if (row == null || !row.HasItem) { return; }
        Ask(RefundSourceMail, row.PostId, row.Item);
    }

    private static void Ask(byte source, long key, OwnedItem item)
    {
        // A second Ask while one is pending is dropped with a notice, not queued.
        if (waiting) { RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังตรวจสอบกับเซิร์ฟเวอร์ รอสักครู่")); return; }
        if (NetworkManager.Instance == null) { return; }

        // Subscribes and creates the runner before the request is sent, so neither the answer nor
        // the timeout can be missed.
        EnsureReady();
        askedItem = item;
        BeginWait(RefundOpAsk, source, key);
        RanItemMallClient.SendRefundAsk(source, key);
    }

    private static void Confirm(byte source, long key, byte currency, long points)
    {
        // Confirm is dropped silently while another request is pending.
        if (waiting) { return; }
        if (NetworkManager.Instance == null) { return; }

        EnsureReady();
        BeginWait(RefundOpConfirm, source, key);
        RanItemMallClient.SendRefundConfirm(source, key, currency, points);
    }

    // The same login that carries the shop pages carries the refund callbacks, so keep it open.
    private static void EnsureReady()
    {
        // EnsureListening runs on every call; the subscription and the runner below are set up
        // only once.
        RanItemMallClient.EnsureListening();
        if (!subscribed)
        {
            subscribed = true;
            RanItemMallClient.RefundAnswered += OnAnswer;
        }

        if (runner == null)
        {
            // Hidden and kept across scene loads so the timeout keeps ticking after a scene
            // change.
            GameObject go = new GameObject("RanItemRefund");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
    }

    private static void BeginWait(byte op, byte source, long key)
    {
        waiting = true;
        waitingSince = Time.unscaledTime;
        waitOp = op;
        waitSource = source;
        waitKey = key;
    }

    private static void Tick()
    {
        // Runs every frame but does nothing until a request has been pending for the full timeout.
        if (!waiting || (Time.unscaledTime - waitingSince) < TimeoutSeconds) { return; }
        waiting = false;
        // When the connection is gone the request is cleared without showing any message.
        if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) { return; }

        ShowRefused(Tr.T("ระบบไม่ว่าง ลองใหม่อีกครั้ง"));   // server did not answer this window
    }

    private static void OnAnswer(RanItemMallClient.RefundAnswer answer)
    {
        if (answer == null) { return; }

        // An answer belongs to the pending request only if op, source and key all match.
        bool matches = waiting && answer.Op == waitOp && answer.Source == waitSource && answer.Key == waitKey;
        // Unmatched quote answers are ignored, but an unmatched confirm answer still goes through,
        // so a confirm result that arrives after the timeout still removes the mail row and raises
        // Done.
        if (answer.Op == RefundOpAsk && !matches) { return; }
        // Cleared only on a match, so a late answer cannot release a different request that is
        // still pending.
        if (matches) { waiting = false; }

        if (!answer.Ok) { ShowRefused(RefuseText(answer)); return; }
        if (answer.Op == RefundOpAsk) { ShowConfirm(answer); return; }
        if (answer.Op == RefundOpConfirm) { ShowDone(answer); }
    }

    private static void ShowConfirm(RanItemMallClient.RefundAnswer answer)
    {
        // Uses the stored instance only while it is live and has the same ids; otherwise a
        // placeholder with count at least 1 is built. For example, answer.Count 0 gives a count of
        // 1.
        OwnedItem shown = askedItem.Count > 0 && askedItem.MainId == answer.Mid && askedItem.SubId == answer.Sid
            ? askedItem
            : new OwnedItem(-1, answer.Mid, answer.Sid, Math.Max(1, answer.Count));

        RanItemTable.Item item = RanItemTable.Get(shown.MainId, shown.SubId);
        string name = item != null ? RanItemCustom.GradedName(item, shown) : ("(" + answer.Mid + "," + answer.Sid + ")");
        // The server's count wins when positive. For example, answer.Count 3 shows x3, while
        // answer.Count 0 with a stored stack of 5 shows x5.
        int deleted = answer.Count > 0 ? answer.Count : Math.Max(1, shown.Count);
        string pointName = PointName(answer.Currency);
        // Copied into locals that the OnConfirm lambda captures, so Confirm sends back exactly the
        // source, key, currency and points of this quote.
        byte asked = answer.Source;
        byte askedCurrency = answer.Currency;
        long askedKey = answer.Key;
        long askedPoints = answer.Points;

        RanConfirmDialog.Request request = new RanConfirmDialog.Request
        {
            Title = Tr.T("คืนไอเทม"),
            Item = shown,
            ShowItem = true,
            Headline = name + " x" + deleted,
            Change = Tr.F("ได้คืน {0:N0} {1}", askedPoints, pointName),
            Risk = asked == RefundSourceMail ? Tr.T("ไอเทมในจดหมายจะถูกลบทันทีและคืนซ้ำไม่ได้") : Tr.T("ไอเทมจะถูกลบทันทีและคืนซ้ำไม่ได้"),
            ConfirmLabel = Tr.T("ยืนยันคืนไอเทม"),
            Danger = true,
            OnConfirm = () => Confirm(asked, askedKey, askedCurrency, askedPoints)
        };

        if (!string.IsNullOrEmpty(answer.ProductName))
        {
            request.Line(Tr.F("สินค้า: {0}", Tr.Server(answer.ProductName)));
        }
        request.Line(Tr.F("คืนเข้ากระเป๋า: {0} (ชนิดเดียวกับที่จ่ายตอนซื้อ)", pointName));
        request.Line(Tr.F("เหลือเวลาคืนได้อีก {0}", TimeLeftText(answer.MinutesLeft)));

        // The bag row is about to go away, so its info panel would keep pointing at nothing.
        if (asked == RefundSourceBag) { CloseInfoPanelOn(askedKey); }
        // The dialog only calls Confirm; nothing has been sent yet at this point.
        RanConfirmDialog.Show(request);
    }

    // The bag entry is about to disappear, so an info panel still pointing at it would either show or
    // sell/discard something that no longer exists.
    private static void CloseInfoPanelOn(long guid)
    {
        // If the info window has not been built, there is nothing to close.
        RanItemInfoWindow info = RanHudWindows.Instance != null ? RanHudWindows.Instance.ItemInfoIfBuilt : null;
        if (info != null && info.IsOpen && info.ShownGuid == guid) { info.Hide(); }
    }

    private static void ShowDone(RanItemMallClient.RefundAnswer answer)
    {
        if (answer.Source == RefundSourceMail)
        {
            RanPostClient.RemoveLocal(answer.Key);   // drop the row now instead of waiting for a list refetch
        }

        // The bag item is gone after a successful confirm, so any panel still showing it is closed
        // again here.
        if (answer.Source == RefundSourceBag) { CloseInfoPanelOn(answer.Key); }
        Done?.Invoke(answer.Source, answer.Key);
        string pointName = PointName(answer.Currency);
        // answer.Credited picks which of two texts is shown; both report Points with the currency
        // name.
        RanLoginAlert.Show(Tr.T("คืนไอเทมแล้ว"), answer.Credited
            ? Tr.F("ได้รับ {0:N0} {1} คืนแล้ว", answer.Points, pointName)
            : Tr.F("ลบไอเทมแล้ว พ้อย {0:N0} {1} จะเข้ากระเป๋าภายในไม่กี่นาที", answer.Points, pointName));
    }

    private static void ShowRefused(string why)
    {
        RanLoginAlert.Show(Tr.T("คืนไอเทมไม่ได้"), why);
    }

    private static string PointName(byte currency)
    {
        switch (currency)
        {
            case BuyCurrencyReal:   return Tr.T("พ้อยจริง");
            case BuyCurrencyBattle: return "Battle Point";
            case BuyCurrencyCoin:   return Tr.T("พ้อยล็อค");
            default:                return Tr.T("พ้อย");
        }
    }

    /// <summary>
    /// Example: 1500 minutes gives days 1, hours (1500 % 1440) / 60 = 1, and the day form; 125
    /// minutes gives hours 2 and mins 5, and the hour form.
    /// </summary>
    private static string TimeLeftText(int minutes)
    {
        if (minutes <= 0) { return Tr.T("น้อยกว่า 1 นาที"); }

        int days = minutes / (60 * 24);
        int hours = (minutes % (60 * 24)) / 60;
        int mins = minutes % 60;
        if (days > 0) { return Tr.F("{0} วัน {1} ชม.", days, hours); }
        if (hours > 0) { return Tr.F("{0} ชม. {1} นาที", hours, mins); }
        return Tr.F("{0} นาที", mins);
    }

    // Code 10 carries a state sub-code, and an unrecognised code falls back to the server's own
    // text so a new error is never swallowed.
    private static string RefuseText(RanItemMallClient.RefundAnswer answer)
    {
        switch (answer.Code)
        {
            case RefundErrNoGrant:     return Tr.T("ระบบคืนไอเทมปิดอยู่ชั่วคราว");
            case RefundErrNotShopItem: return Tr.T("ไอเทมชิ้นนี้ไม่ได้ซื้อจากช็อปด้วยตัวเอง หรือซื้อก่อนเปิดระบบคืนไอเทม (ของแจก ของชดเชย ของจากกล่อง คืนไม่ได้)");
            case RefundErrProductNotRefundable: return Tr.T("สินค้านี้ไม่ได้เปิดให้คืน ณ เวลาที่ซื้อ");
            case RefundErrOutsideWindow:
                // Arg1 is read as hours and shown in days when it divides evenly: 72 gives 3 days,
                // 36 gives 36 hours, and 0 gives the message with no period.
                return answer.Arg1 > 0
                    ? Tr.F("เกินกำหนดคืนแล้ว (คืนได้ภายใน {0} หลังซื้อ)", answer.Arg1 % 24 == 0 ? Tr.F("{0} วัน", answer.Arg1 / 24) : Tr.F("{0} ชั่วโมง", answer.Arg1))
                    : Tr.T("เกินกำหนดคืนแล้ว");
            case RefundErrWrongCharacter: return Tr.T("ต้องคืนด้วยตัวละครที่ได้รับไอเทมชิ้นนี้");
            case RefundErrChanged:     return Tr.T("ไอเทมถูกใช้หรือถูกแก้ไขแล้ว (ใช้ไปบางส่วน ตีบวก ใส่ออปชัน ห่อ สวมชุดคลุม ปลดผูก หรือต่ออายุ) จึงคืนไม่ได้");
            case RefundErrWorn:        return Tr.T("ไอเทมชิ้นนี้เคยถูกสวมใส่หรือย้ายออกจากกระเป๋าแล้ว (สวมใส่ เทรด ลงตลาด ส่งจดหมาย เก็บเข้าคลัง) จึงคืนไม่ได้");
            case RefundErrAlreadyRefunded: return Tr.T("ไอเทมชิ้นนี้คืนไปแล้ว");
            case RefundErrOfferType:   return Tr.T("ไอเทมชนิดนี้ (ของซ้อนกอง/ของมีอายุ) คืนได้เฉพาะตอนยังอยู่ในจดหมาย ก่อนกดรับ");
            case RefundErrRefundState:
                // The blocking state comes in Arg1; any other value falls back to a generic retry
                // message.
                switch (answer.Arg1)
                {
                    case RefundStateNpcTrade:    return Tr.T("กำลังแลกเปลี่ยนอยู่ คืนไอเทมไม่ได้");
                    case RefundStateGatheringPc: return Tr.T("กำลังเปิดร้านอยู่ คืนไอเทมไม่ได้");
                    case RefundStateDead:        return Tr.T("ตายอยู่ คืนไอเทมไม่ได้");
                    case RefundStateWorldBattle: return Tr.T("อยู่ในแผนที่สงคราม คืนไอเทมไม่ได้");
                    default:                     return Tr.T("ตอนนี้ยังคืนไอเทมไม่ได้ ลองใหม่อีกครั้ง");
                }
            // Arg1 carries the per-day limit shown in the message.
            case RefundErrCountLimit:    return Tr.F("วันนี้คืนครบจำนวนครั้งที่กำหนดแล้ว ({0:N0} ครั้งต่อวัน)", answer.Arg1);
            case RefundErrItemNotFound:  return Tr.T("ไม่พบไอเทมชิ้นนี้");
            case RefundErrServerBusy:    return Tr.T("ระบบไม่ว่าง ลองใหม่อีกครั้ง");
            case RefundErrNoProductMap:  return Tr.T("ข้อมูลการคืนเปลี่ยนไป กรุณากดคืนไอเทมใหม่อีกครั้ง");
            case RefundErrWorld2Battle:  return Tr.T("อยู่ในสงครามข้ามเซิร์ฟ คืนไอเทมไม่ได้");
            default:
                return string.IsNullOrEmpty(answer.ServerText) ? Tr.T("คืนไอเทมไม่ได้") : Tr.Server(answer.ServerText);
        }
    }

    /// <summary>
    /// A static class cannot receive Update, so this component exists only to call Tick each frame.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private void Update() { Tick(); }
    }
}
}
