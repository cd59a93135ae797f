/*
 * Builds and runs the in-game item mall window: a wallet strip, a category rail, a scrolling
 * product grid with a detail and purchase pane, a top-up pane with bonus tiers, and a try-on
 * preview overlay. Widgets are built once in BuildContent, and the Redraw methods then refill them
 * from RanItemMallClient's catalogue, balances and tiers. OnEnable subscribes handlers to the
 * client and platform events, and each handler either redraws a part or sets a flag that Update
 * acts on. Update also runs every timed rule: buy-confirmation expiry, a 15-second timeout on
 * waiting labels, the offline overlay, and balance polling after a web top-up. Shop and top-up
 * panes share the body area, and ShowShopView and ShowTopupView switch between them; every build
 * path has a separate App Store branch keyed on RanPlatformRules.HideTopup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Item mall window on the in-game frame: a top wallet strip, a category rail, a product
    /// grid with a detail pane, and a top-up view with the top-up bonus tiers.
    /// </summary>
    public sealed class RanItemMallWindow : RanAtlasWindow
    {
        #region Locked design (720 x 360 logical)

        /// <summary>
        /// Logical layout in a 720 x 360 space. Every rectangle passed to Place and TextAt is
        /// written in these units, and on-screen sizes come out multiplied by Scale.
        /// </summary>
        private static class Design
        {
            public const float Width = 720f;
            public const float Height = 360f;
            public const float Pad = 12f;
            public const float TopH = 34f;
            public const float RailW = 96f;
            /// <summary>
            /// Columns are laid out left to right from the padding. GridX = 12 + 96 + 6 = 114,
            /// DetailX = 114 + 352 + 6 = 472, and the detail pane ends at 472 + 236 = 708, which
            /// leaves the same 12-unit padding before the 720 edge.
            /// </summary>
            public const float GridX = Pad + RailW + 6f;
            public const float GridW = 352f;
            public const float DetailX = GridX + GridW + 6f;
            public const float DetailW = 236f;
            /// <summary>
            /// The body runs from 40 to 40 + 308 = 348, just under the top strip and leaving 12 at
            /// the bottom. The rail, grid, detail, top-up and try-on roots all use this band.
            /// </summary>
            public const float BodyY = 40f;
            public const float BodyH = 308f;

            /// <summary>
            /// Three cards per row take 3 * 112 + 2 * 6 = 348 units, plus the 2-unit left inset
            /// used in RedrawGrid, which fits inside the 352-wide grid.
            /// </summary>
            public const float CardW = 112f;
            public const float CardH = 118f;
            public const float CardGap = 6f;
        }

        #endregion

        #region Palette
        /// <summary>
        /// The window frame colours are here, along with badge colours for the HOT, NEW, random and
        /// refundable marks, the buy-armed red and the button fills.
        /// </summary>
        private static readonly Color PanelBack = new(0.09f, 0.095f, 0.110f, 1f);
        private static readonly Color CardBack = new(0.055f, 0.060f, 0.070f, 1f);
        private static readonly Color TextOn = new(0.95f, 0.92f, 0.86f);
        private static readonly Color TextDim = new(0.70f, 0.64f, 0.56f);
        private static readonly Color BronzeEdge = new(0.62f, 0.46f, 0.27f, 0.85f);
        private static readonly Color Gold = new(1.00f, 0.86f, 0.36f);
        private static readonly Color Good = new(0.50f, 0.90f, 0.52f);
        private static readonly Color Bad = new(1.00f, 0.46f, 0.42f);
        private static readonly Color BtnBlue = new(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color BtnGreen = new(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color BtnGold = new(0.62f, 0.46f, 0.14f, 1f);
        private static readonly Color BtnGrey = new(0.20f, 0.21f, 0.23f, 1f);
        private static readonly Color TabOn = new(0.26f, 0.34f, 0.46f, 1f);
        private static readonly Color HotRed = new(0.85f, 0.28f, 0.22f, 1f);
        private static readonly Color RandomPurple = new(0.52f, 0.30f, 0.82f, 1f);
        private static readonly Color NewGreen = new(0.22f, 0.62f, 0.34f, 1f);
        private static readonly Color RefundTeal = new(0.10f, 0.55f, 0.62f, 1f);

        /// <summary>
        /// Thin bronze panel: a translucent dark face with a bronze outline when the window frame
        /// skin is loaded, otherwise just the fallback colour.
        /// </summary>
        private static void BronzePanel(Image image, Color fallback)
        {
            // Without the frame skin the image keeps an opaque fallback colour and gets no
            // outline, so panels stay readable when the skin is missing.
            if (RanHudSkin.WindowFrame == null)
            {
                image.color = fallback;
                return;
            }
            // Each call adds one more Outline component, so this should run once per image, as the
            // Build methods do.
            image.color = new Color(0f, 0f, 0f, 0.38f);
            Outline outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = BronzeEdge;
            outline.effectDistance = new Vector2(1f, -1f);
        }

        #endregion

        #region State

        /// <summary>
        /// The single window shared by the static entry points. OnDestroy clears it only when it
        /// still points at this object.
        /// </summary>
        private static RanItemMallWindow instance;

        /// <summary>
        /// An index into `shown` (the filtered list on screen), not into the catalogue. A value of
        /// -1 means nothing is selected; RedrawGrid resets it when the list gets shorter than the
        /// index.
        /// </summary>
        private int selectedProduct = -1;
        private readonly List<RanItemMallClient.Product> shown = new List<RanItemMallClient.Product>();
        private bool topupView;
        /// <summary>
        /// Null means the "All" tab. NewTab means the "New" tab. Any other value is compared
        /// directly with Product.Category.
        /// </summary>
        private string category;
        /// <summary>
        /// The rail and grid compare against this constant to tell the "New" tab apart from real
        /// category names.
        /// </summary>
        private const string NewTab = "\x01new";
        /// <summary>
        /// Kept in the range 1 to 99 by ChangeQty, and reset to 1 whenever the tab or selected card
        /// changes.
        /// </summary>
        private int qty = 1;
        /// <summary>
        /// Set to -1 until OnOpened first asks for the catalogue. Update only starts the 6-second
        /// offline timer after that.
        /// </summary>
        private float catalogAskedAt = -1f;
        /// <summary>Fixed rows for the selected product's contents (truncated beyond this many).</summary>
        private readonly Text[] contentRows = new Text[6];

        private RectTransform tryOnRoot;
        private CharacterPreview3D tryOnPreview;
        private Text tryOnHint;
        /// <summary>
        /// Armed by the first Buy tap. Update disarms it once Time.unscaledTime passes
        /// buyArmDeadline, so a second tap only buys within 5 seconds.
        /// </summary>
        private bool buyArmed;
        private float buyArmDeadline;
        /// <summary>
        /// The next unscaled time at which Update sends a tier/balance poll during a web top-up
        /// watch.
        /// </summary>
        private float nextPollAt;
        /// <summary>
        /// The end of the web top-up watch window. Zero turns polling off, and Update sets it back
        /// to 0 when the time runs out.
        /// </summary>
        private float webWatchUntil;
        /// <summary>
        /// The array instance the package buttons were built from. OnTopupWeb compares references,
        /// so any new array from the client triggers a rebuild, even one with the same amounts.
        /// </summary>
        private long[] packagesBuilt;
        private Text balanceText;

        #endregion

        #region Try-on

        /// <summary>
        /// These slot numbers are the ones TryOn maps into the face, upper, lower, `s` and weapon
        /// columns; items in other slots are skipped.
        /// </summary>
        private static bool PreviewableSlot(int slot)
        {
            // Only the suit slots the preview rig can dress.
            return slot == 0 || slot == 1 || slot == 2 || slot == 4 || slot == 5;
        }

        /// <summary>Wearing sex of a class index: 1 for the female classes, else 0.</summary>
        private static int SexOfClass(int classIndex) => classIndex switch
        {
            3 or 2 or 7 or 6 or 5 or 11 or 15 or 13 or 19 or 17 => 1, // female basic ids
            _ => 0,
        };

        /// <summary>
        /// Wearable item ids for the try-on preview: the item itself, or a box's `ItemBox`
        /// contents. Up to three levels of boxes deep, one item per suit slot.
        /// </summary>
        private static void CollectWearables(int mid, int sid, List<RanItemTable.Item> into, int depth)
        {
            // An id pair unknown to the item table gives no wearable and no error.
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            if (item == null) return;
            // A box with contents is never added itself; its entries are walked instead. Once
            // depth reaches 3, a box is checked as a plain item and usually dropped by the type
            // and slot test below.
            if (item.Box != null && item.Box.Length > 0 && depth < 3)
            {
                foreach (var entry in item.Box) CollectWearables(entry.MainId, entry.SubId, into, depth + 1);
                return;
            }
            // Only items with TypeId 0 in a previewable slot are kept.
            if (item.TypeId != 0 || !PreviewableSlot(item.SuitSlot)) return;
            // The first item found for a slot wins. Later items in the same slot, including ones
            // from nested boxes, are dropped.
            foreach (RanItemTable.Item existing in into)
                if (existing.SuitSlot == item.SuitSlot) return; // one per slot
            into.Add(item);
        }

        /// <summary>
        /// True only if every collected piece has a wearing file for the class. An empty list also
        /// gives true, but TryOn returns before calling this when nothing was collected.
        /// </summary>
        private static bool AllHaveFile(List<RanItemTable.Item> wear, int classIndex)
        {
            foreach (RanItemTable.Item item in wear)
                if (string.IsNullOrEmpty(item.WearingFile(classIndex))) return false;
            return true;
        }

        /// <summary>
        /// Dresses the selected product's wearables onto a preview character: the player's own
        /// class if the set fully dresses it, else the first class that does, else the first
        /// class that wears any piece of it, and the player's own class as the last resort.
        /// </summary>
        private void TryOn()
        {
            // Does nothing when no product is selected or the product has no contents.
            var prod = SelectedProduct();
            if (prod == null || prod.Items.Count == 0) return;

            var wear = new List<RanItemTable.Item>();
            foreach (var it in prod.Items) CollectWearables(it.Mid, it.Sid, wear, 0);
            // Products with no previewable clothing write a message into the detail result line
            // and leave the preview closed.
            if (wear.Count == 0)
            {
                if (detailResult != null) detailResult.text = Tr.T("ไอเทมนี้ไม่ใช่ของสวมใส่ที่พรีวิวได้");
                return;
            }

            // Example: if the player's own class lacks a file for one piece but class 3 has all of
            // them, the first loop picks 3. If no class has them all, the second loop picks the
            // lowest class with a file for any single piece.
            int own = GameSession.ClassIndex;
            int cls = AllHaveFile(wear, own) ? own : -1;
            // Class indices are scanned from 0 to 19, so the lowest matching index wins.
            for (int c = 0; c < 20 && cls < 0; c++)
                if (AllHaveFile(wear, c)) cls = c;          // a class that fully dresses the set
            for (int c = 0; c < 20 && cls < 0; c++)
                foreach (RanItemTable.Item w in wear)
                    if (!string.IsNullOrEmpty(w.WearingFile(c))) { cls = c; break; }  // closest dress-up

            // Reached only when no class from 0 to 19 resolves any piece. The preview then uses
            // the player's own class.
            if (cls < 0) cls = own; // nothing of the set resolves: keep own
            // Any class other than the player's own counts as cross-sex here, even a class of the
            // same sex. The sex then comes from SexOfClass instead of the session.
            bool crossSex = cls != own;
            int sex = crossSex ? SexOfClass(cls) : GameSession.Sex;

            // The overlay is built on first use and then reused. SetAsLastSibling puts it on top
            // of the grid it covers.
            if (tryOnRoot == null) BuildTryOn();
            tryOnRoot.gameObject.SetActive(true);
            tryOnRoot.SetAsLastSibling();

            // Suit columns start from the current outfit, then the set overlays the slot.
            int fA = 0, fB = -1;
            int upA = 0, upB = -1;
            int lowA = 0, lowB = -1;
            int sA = 0, sB = -1;
            int weapA = 0, weapB = -1;
            // Starting from the worn outfit means slots the product doesn't cover keep the
            // player's current gear.
            foreach (GameSession.OwnedItem o in GameSession.Worn)
            {
                switch (o.Slot)
                {
                    case 0: fA = o.MainId; fB = o.SubId; break;
                    case 1: upA = o.MainId; upB = o.SubId; break;
                    case 2: lowA = o.MainId; lowB = o.SubId; break;
                    case 4: sA = o.MainId; sB = o.SubId; break;
                    case 5: weapA = o.MainId; weapB = o.SubId; break;
                }
            }
            var names = new List<string>();
            // The product's pieces overwrite the worn values slot by slot. Because
            // CollectWearables keeps one item per slot, each column is set at most once here.
            foreach (RanItemTable.Item it in wear)
            {
                names.Add(it.Name);
                switch (it.SuitSlot)
                {
                    case 0: fA = it.MainId; fB = it.SubId; break;
                    case 1: upA = it.MainId; upB = it.SubId; break;
                    case 2: lowA = it.MainId; lowB = it.SubId; break;
                    case 4: sA = it.MainId; sB = it.SubId; break;
                    case 5: weapA = it.MainId; weapB = it.SubId; break;
                }
            }
            // Arguments are passed in the parameter order ApplyWornStyle expects, which groups the
            // main ids, then the hair colour, then the sub ids, with the face pair last.
            tryOnPreview.ApplyWornStyle(cls, sex,
                GameSession.Face, GameSession.Hair, upA, lowA, sA, weapA,
                GameSession.HairColor, upB, lowB, sB, weapB, fA, fB);
            if (tryOnHint != null)
            {
                string hint = Tr.F("ลองใส่: {0}\nลากเพื่อหมุนตัวละคร", string.Join(" + ", names));
                if (crossSex) hint += Tr.T("\n(ชุดของอีกเพศ - แสดงบนตัวละครตัวอย่าง)");
                tryOnHint.text = hint;
            }
        }

        /// <summary>
        /// The overlay covers exactly the grid's rectangle. The detail pane stays visible beside
        /// it, so the player can still change quantity or buy.
        /// </summary>
        private void BuildTryOn()
        {
            tryOnRoot = Place(Body, "TryOn", new Vector4(Design.GridX, Design.BodyY, Design.GridW, Design.BodyH));
            Image faceImage = tryOnRoot.gameObject.AddComponent<Image>();
            faceImage.color = CardBack;
            faceImage.raycastTarget = true;
            RanBotWidgets.Bronze(faceImage, false, Design.GridW * Scale);

            // The preview viewport leaves 34 units at the top for the hint and the Close button,
            // and 8 units on each side.
            RectTransform viewport = Place(tryOnRoot, "Preview", new Vector4(8f, 34f, Design.GridW - 16f, Design.BodyH - 42f));
            RawImage raw = viewport.gameObject.AddComponent<RawImage>();
            raw.color = new Color(0f, 0f, 0f, 0.35f);
            tryOnPreview = viewport.gameObject.AddComponent<CharacterPreview3D>();
            tryOnPreview.Attach(raw);

            tryOnHint = TextAt(tryOnRoot, "Hint", new Vector4(8f, 4f, 272f, 28f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            tryOnHint.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            tryOnHint.horizontalOverflow = HorizontalWrapMode.Wrap;

            RanBotWidgets.Bronze(Button(tryOnRoot, "TryOnClose", new Vector4(Design.GridW - 8f - 60f, 5f, 60f, 24f), Tr.T("ปิด"), BtnGrey, CloseTryOn).Item1,
                false, 24f * Scale);
        }

        private void CloseTryOn()
        {
            if (tryOnRoot != null) tryOnRoot.gameObject.SetActive(false);
        }

        #endregion
        #region Top-up + tier preview

        /// <summary>
        /// Labels waiting for a server reply. Each entry holds the text shown when the request was
        /// sent, and Update compares against it to spot a reply.
        /// </summary>
        private readonly List<(Text label, string prefix, float sentAt)> pendingTexts = new();
        private Text walletLabel;
        /// <summary>
        /// The player's explicit wallet choice. 0 means no choice yet, 1 means real points and 3
        /// means locked points. The tab and card handlers don't clear it, so a choice stays for
        /// later products.
        /// </summary>
        private byte payWallet;

        /// <summary>
        /// Unity focus message. It only polls while the window is open on the top-up pane and a web
        /// top-up watch is still running.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            // Player topped up in the browser window and came back: one cheap poll picks it up.
            if (focus && IsOpen && topupView && webWatchUntil > 0f)
                RanItemMallClient.SendTierInfoReq();
        }

        /// <summary>
        /// Built once from BuildContent. It spans the grid and detail columns together and starts
        /// hidden until ShowTopupView shows it.
        /// </summary>
        private void BuildTopup()
        {
            topupRoot = Place(Body, "Topup", new Vector4(Design.GridX, Design.BodyY, Design.DetailX + Design.DetailW - Design.GridX, Design.BodyH));

            Image tBack = topupRoot.gameObject.AddComponent<Image>();
            tBack.color = CardBack;
            tBack.raycastTarget = false;

            // The top-up width is 708 - 114 = 594 units, used to size the result text to the right
            // of the code button.
            float tw = Design.DetailX + Design.DetailW - Design.GridX;

            // App Store build: only the App Store packs, no voucher code or web checkout.
            if (RanPlatformRules.HideTopup)
            {
                BuildAppleTopup();
                BuildTierPanel();
                return;
            }

            Text cardHead = TextAt(topupRoot, "CardHead", new Vector4(10f, 6f, 300f, 20f), Tr.T("เติมด้วยโค้ดบัตร"), TextAnchor.MiddleLeft, TextOn);
            cardHead.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            cardHead.fontStyle = FontStyle.Bold;

            RectTransform fieldRect = Place(topupRoot, "CodeField", new Vector4(10f, 30f, 280f, 30f));
            Image fieldImage = fieldRect.gameObject.AddComponent<Image>();
            fieldImage.color = new Color(0.04f, 0.035f, 0.030f, 1f);
            fieldImage.raycastTarget = true;

            Text fieldText = TextAt(fieldRect, "Text", new Vector4(8f, 0f, 264f, 30f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            fieldText.supportRichText = false;

            // Only one line is allowed, up to 32 characters. OnUseCode trims the text before
            // sending it.
            codeField = fieldRect.gameObject.AddComponent<InputField>();
            codeField.textComponent = fieldText;
            codeField.characterLimit = 32;
            codeField.lineType = InputField.LineType.SingleLine;
            // No placeholder: the heading above labels the field.

            Button(topupRoot, "UseCode", new Vector4(298f, 30f, 100f, 30f), Tr.T("ใช้โค้ด"), BtnBlue, OnUseCode);

            // The card result sits right of the Use Code button: it starts at x 406 and is 594 -
            // 416 = 178 wide.
            cardResultText = TextAt(topupRoot, "CardResult", new Vector4(406f, 30f, tw - 416f, 30f), string.Empty, TextAnchor.MiddleLeft, TextDim);
            cardResultText.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));

            Text pkgHead = TextAt(topupRoot, "PkgHead", new Vector4(10f, 70f, 400f, 20f), Tr.T("เติมเงิน - เลือกแพ็กเกจ แล้วชำระบนเว็บ"), TextAnchor.MiddleLeft, TextOn);
            pkgHead.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            pkgHead.fontStyle = FontStyle.Bold;

            // The package grid area holds three 34-unit rows in its 130 units, which is 12 buttons
            // at four per row.
            packageRoot = Place(topupRoot, "Packages", new Vector4(10f, 94f, 398f, 130f));
            BuildPackageButtons(RanItemMallClient.TopupPackages);

            statusText = TextAt(topupRoot, "Status", new Vector4(10f, 228f, 398f, 66f), Tr.T("แตะแพ็กเกจ เกมจะเปิดเว็บเติมเงินให้ (ล็อกอินให้อัตโนมัติ) ชำระและแนบสลิปบนเว็บ พอยต์เข้ากระเป๋าทันทีที่ตรวจผ่าน"), TextAnchor.UpperLeft, TextDim);
            statusText.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(statusText, 1);

            BuildTierPanel();
        }

        /// <summary>
        /// App Store points packs. Tapping one hands the purchase to {@link RanAppleIap}; the
        /// package buttons themselves are drawn by BuildPackageButtons on this build.
        /// </summary>
        private void BuildAppleTopup()
        {
            Text pkgHead = TextAt(topupRoot, "PkgHead", new Vector4(10f, 6f, 400f, 20f), Tr.T("ซื้อพอยต์ผ่าน App Store"), TextAnchor.MiddleLeft, TextOn);
            pkgHead.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            pkgHead.fontStyle = FontStyle.Bold;

            packageRoot = Place(topupRoot, "Packages", new Vector4(10f, 30f, 398f, 180f));
            BuildPackageButtons(RanItemMallClient.TopupPackages);

            statusText = TextAt(topupRoot, "Status", new Vector4(10f, 214f, 398f, 80f), Tr.T("แตะแพ็กเกจเพื่อชำระผ่าน App Store พอยต์เข้ากระเป๋าทันทีหลังชำระ"), TextAnchor.UpperLeft, TextDim);
            statusText.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(statusText, 1);
        }

        /// <summary>
        /// The buttons are torn down and rebuilt from RanAppleIap.Products on every call.
        /// OnAppleProducts and the Retry button call it again when the product list changes.
        /// </summary>
        private void BuildAppleButtons()
        {
            if (packageRoot == null) return;
            for (int i = packageRoot.childCount - 1; i >= 0; i--)
                Destroy(packageRoot.GetChild(i).gameObject);

            IReadOnlyList<RanAppleIap.Product> products = RanAppleIap.Products;
            // With no products loaded, the pane shows either a loading line or, once loading has
            // stopped with an error, an error line plus a Retry button that restarts the load and
            // redraws at once.
            if (products.Count == 0)
            {
                bool err = !RanAppleIap.Loading && RanAppleIap.LoadError != null;
                // A failed load gets an explicit Retry action instead of a dead end.
                Text l = TextAt(packageRoot, "Wait", new Vector4(0, 0, 398f, 30f), err ? Tr.T("โหลดแพ็กเกจจาก App Store ไม่สำเร็จ ตรวจสอบอินเทอร์เน็ตแล้วกดลองใหม่")
                    : Tr.T("กำลังโหลดแพ็กเกจจาก App Store..."), TextAnchor.MiddleLeft, err ? Bad : TextDim);
                l.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
                l.horizontalOverflow = HorizontalWrapMode.Wrap;
                if (err)
                    Button(packageRoot, "IapRetry", new Vector4(0, 36f, 120f, 40f), Tr.T("ลองใหม่"), BtnBlue, () => { RanAppleIap.RetryLoad(RanItemMallClient.TopupPackages); BuildAppleButtons(); }).Item2.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
                return;
            }

            // Four buttons per row at a 44-unit pitch. Product 5 (index 4), for example, lands at
            // column 0, row 1, which is y 44.
            for (int i = 0; i < products.Count; i++)
            {
                RanAppleIap.Product p = products[i];
                int col = i % 4;
                int row = i / 4;
                Vector4 win = new Vector4(col * 100f, row * 44f, 96f, 40f);
                // The id is copied into a local so each button's lambda keeps its own product id
                // rather than the loop variable.
                string id = p.Id;
                Button(packageRoot, "Iap" + i, win, Tr.F("{0:N0} พอยต์", p.Points) + "\n" + p.Price, BtnBlue, () => OnAppleBuy(id)).Item2.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            }
        }

        /// <summary>
        /// A tap is ignored while a purchase is already in progress. The final outcome comes back
        /// later through OnAppleMessage.
        /// </summary>
        private void OnAppleBuy(string productId)
        {
            if (RanAppleIap.Busy) return;
            if (statusText != null) { statusText.text = Tr.T("กำลังเปิดหน้าชำระเงินของ App Store..."); statusText.color = TextDim; }
            RanAppleIap.Buy(productId);
        }

        /// <summary>
        /// Product updates matter only on the App Store build. Other builds draw web packages
        /// instead.
        /// </summary>
        private void OnAppleProducts()
        {
            if (RanPlatformRules.HideTopup) BuildAppleButtons();
        }

        /// <summary>
        /// Green means success and red means failure. The text from RanAppleIap is shown as is.
        /// </summary>
        private void OnAppleMessage(string text, bool ok)
        {
            if (statusText == null) return;
            statusText.text = text;
            statusText.color = ok ? Good : Bad;
        }

        /// <summary>
        /// The panel sits right of the packages at x 418 and is 236 - 70 = 166 wide. Tier rows are
        /// built 162 wide inside a 162-wide viewport.
        /// </summary>
        private void BuildTierPanel()
        {
            tierRoot = Place(topupRoot, "Tier", new Vector4(418f, 70f, Design.DetailW - 70f, 232f));
            Image back = tierRoot.gameObject.AddComponent<Image>();
            BronzePanel(back, new Color(0.12f, 0.13f, 0.15f, 1f));
            back.raycastTarget = false;

            float w = Design.DetailW - 70f;
            tierBadge = TextAt(tierRoot, "Badge", new Vector4(6f, 4f, w - 12f, 18f), string.Empty, TextAnchor.MiddleLeft, Gold);
            tierBadge.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            tierBadge.fontStyle = FontStyle.Bold;
            tierBadge.horizontalOverflow = HorizontalWrapMode.Overflow;
            tierProgress = TextAt(tierRoot, "Progress", new Vector4(6f, 22f, w - 12f, 30f), string.Empty, TextAnchor.UpperLeft, TextDim);
            tierProgress.fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * Scale));
            tierProgress.horizontalOverflow = HorizontalWrapMode.Wrap;

            Text head = TextAt(tierRoot, "Head", new Vector4(6f, 54f, w - 12f, 14f), Tr.T("ระดับ | ยอดเติมสะสม | โบนัส"), TextAnchor.MiddleLeft, TextDim);
            head.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));

            RectTransform viewRect = Place(tierRoot, "TableView", new Vector4(2f, 70f, w - 4f, 158f));
            Image viewImg = viewRect.gameObject.AddComponent<Image>();
            viewImg.color = new Color(0.04f, 0.035f, 0.03f, 0.9f);
            viewImg.raycastTarget = true;
            viewRect.gameObject.AddComponent<RectMask2D>();

            // The content is anchored to the top and stretched in width. RedrawTier sets only its
            // height, which is what gives the ScrollRect its scroll range.
            GameObject content = new("Content", typeof(RectTransform));
            content.transform.SetParent(viewRect, false);
            tierContent = content.GetComponent<RectTransform>();
            tierContent.anchorMin = new Vector2(0f, 1f);
            tierContent.anchorMax = new Vector2(1f, 1f);
            tierContent.pivot = new Vector2(0.5f, 1f);
            tierContent.offsetMin = Vector2.zero;
            tierContent.offsetMax = Vector2.zero;

            ScrollRect scroll = viewRect.gameObject.AddComponent<ScrollRect>();
            viewRect.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = tierContent;
            scroll.viewport = viewRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 20f;

            // Hidden until tier data arrives, so a server whose table is empty simply has no
            // panel instead of an empty box.
            tierRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// The guard repeats the App Store rule, because the code field isn't built on that build.
        /// </summary>
        private void OnUseCode()
        {
            if (RanPlatformRules.HideTopup) return;
            string code = codeField != null ? codeField.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(code))
            {
                cardResultText.text = Tr.T("กรอกโค้ดก่อน");
                cardResultText.color = Bad;
                return;
            }

            cardResultText.text = Tr.T("กำลังตรวจสอบ...");
            cardResultText.color = TextDim;
            // The waiting text must already be on the label before MarkPending runs, since that
            // text is what Update later compares against.
            MarkPending(cardResultText);
            RanItemMallClient.SendCardRedeem(code);
        }

        /// <summary>
        /// The value the player enters on the numpad goes to RequestWebTopup, which ignores amounts
        /// of zero or less.
        /// </summary>
        private void OnCustomAmount()
        {
            numpad?.Open(Tr.T("จำนวนเงิน (บาท)"), 100L, 100000L, v => RequestWebTopup(v), 20L, null);
        }

        /// <summary>
        /// A zero or negative amount sends nothing. Zero is kept for the status-only query that
        /// ShowTopupView sends straight to the client.
        /// </summary>
        private void RequestWebTopup(long amountThb)
        {
            if (RanPlatformRules.HideTopup) return;
            if (amountThb <= 0) return;
            statusText.text = Tr.F("กำลังเตรียมลิงก์เติม {0:N0} บาท...", amountThb);
            statusText.color = TextDim;
            // OnTopupWeb replaces this waiting text when the link arrives. If no reply comes,
            // Update turns it into a timeout message after 15 seconds.
            MarkPending(statusText);
            RanItemMallClient.SendTopupWeb(amountThb);
        }

        private void OnTierChanged() => RedrawTier();

        private void OnBalanceChanged() => RedrawBalance();

        /// <summary>
        /// The added amount takes priority over the server message. Example: a success with added =
        /// 500 shows the formatted +500 text even if a message was also sent.
        /// </summary>
        private void OnCardResult(bool ok, long added, string message)
        {
            if (cardResultText == null) return;
            if (ok)
            {
                cardResultText.text = added > 0
                    ? Tr.F("เติมสำเร็จ! พ้อยจริง +{0:N0}", added)
                    : (string.IsNullOrEmpty(message) ? Tr.T("เติมสำเร็จ!") : message);
                cardResultText.color = Good;
                if (codeField != null) codeField.text = string.Empty;
                // After a successful redeem, a tier request refreshes the balances and the bonus
                // tier progress.
                RanItemMallClient.SendTierInfoReq();
            }
            else
            {
                cardResultText.text = string.IsNullOrEmpty(message) ? Tr.T("โค้ดไม่ถูกต้อง") : message;
                cardResultText.color = Bad;
            }
        }

        /// <summary>
        /// The package rebuild runs before the status checks, so even a status-only reply refreshes
        /// the buttons.
        /// </summary>
        private void OnTopupWeb(long amountThb, string url, string error)
        {
            // The server's package list changed since the buttons were drawn: rebuild them.
            if (packageRoot != null && packagesBuilt != RanItemMallClient.TopupPackages)
                BuildPackageButtons(RanItemMallClient.TopupPackages);
            if (statusText == null) return;
            // Replies to ShowTopupView's SendTopupWeb(0) query carry no amount and only refresh
            // the packages.
            if (amountThb <= 0) return; // just a status refresh, nothing requested

            if (string.IsNullOrEmpty(url))
            {
                statusText.text = string.IsNullOrEmpty(error) ? Tr.T("เปิดหน้าเติมเงินไม่สำเร็จ กรุณาลองใหม่") : error;
                statusText.color = Bad;
                return;
            }

            // App Store build: the web checkout never opens.
            if (RanPlatformRules.HideTopup) return;

            Application.OpenURL(url);
            // The ten-minute watch and the first poll ten seconds later drive the polling block in
            // Update. Returning focus to the app also triggers an extra poll through
            // OnApplicationFocus.
            webWatchUntil = Time.unscaledTime + 600f; // poll for the credit for 10 minutes
            // Credit made in the browser only shows up through SendTierInfoReq, so poll for it.
            nextPollAt = Time.unscaledTime + 10f;
            statusText.text = Tr.F("เปิดเว็บเติมเงิน {0:N0} บาท แล้ว - ชำระและแนบสลิปบนเว็บ พอยต์จะเข้ากระเป๋าอัตโนมัติ (ลิงก์ใช้ได้ 2 นาที)", amountThb);
            statusText.color = Good;
        }

        /// <summary>
        /// Records which array was drawn before building, so OnTopupWeb can spot a newer package
        /// list from the server.
        /// </summary>
        private void BuildPackageButtons(long[] packages)
        {
            if (packageRoot == null) return;
            // The App Store branch hands the list to RanAppleIap and draws that product grid
            // instead of amount buttons.
            packagesBuilt = packages;

            // App Store build: the packages are App Store products, never web-topup buttons.
            if (RanPlatformRules.HideTopup)
            {
                RanAppleIap.LoadProducts(packages);
                BuildAppleButtons();
                return;
            }

            // Old buttons are removed first. A null list still gives the single custom-amount
            // button.
            for (int i = packageRoot.childCount - 1; i >= 0; i--)
                Destroy(packageRoot.GetChild(i).gameObject);

            int count = packages?.Length ?? 0;
            for (int i = 0; i <= count; i++) // one extra button past the list: "custom amount"
            {
                int col = i % 4;
                int row = i / 4;
                // Four per row at a 34-unit pitch. With 5 packages, the custom button at index 5
                // lands at column 1, row 1, so x 100 and y 34.
                Vector4 win = new Vector4(col * 100f, row * 34f, 96f, 30f);

                if (i < count)
                {
                    // The amount is copied into a local so each lambda requests its own package
                    // amount.
                    long amount = packages[i];
                    Button(packageRoot, "Pkg" + i, win, Tr.F("{0:N0} บาท", amount), BtnBlue, () => RequestWebTopup(amount));
                }
                else
                {
                    Button(packageRoot, "PkgCustom", win, Tr.T("กำหนดเอง"), BtnGrey, OnCustomAmount);
                }
            }
        }

        #endregion

        protected override string Title => Tr.T("ไอเทมมอลล์");

        /// <summary>
        /// The logical client size is the locked design size. How it maps to the screen is decided
        /// by the base window, together with HeightFraction.
        /// </summary>
        protected override Vector2 ClientSize => new(Design.Width, Design.Height);
        protected override float HeightFraction => 0.82f;

        /// <summary>
        /// Lazily creates the window on the top root canvas and switches its visibility. Each time
        /// it ends up open, OnOpened asks for the catalogue and tiers again and resets the window
        /// to the shop pane.
        /// </summary>
        public static void ToggleFromMenu()
        {
            RanItemMallClient.EnsureListening();
            Transform canvas = FindCanvas();
            if (canvas == null) return;

            if (instance == null) instance = Create<RanItemMallWindow>(canvas);
            if (instance == null) return;

            // OnOpened runs only after the toggle leaves the window open, so closing sends no
            // requests.
            instance.Toggle();
            if (instance.IsOpen) instance.OnOpened();
        }

        /// <summary>
        /// Wallet-chip shortcut: open straight to the packages pane. Re-opens the pane even if
        /// the window was left showing the shop.
        /// </summary>
        public static void OpenTopupFromHud()
        {
            RanItemMallClient.EnsureListening();
            Transform canvas = FindCanvas();
            if (canvas == null) return;

            if (instance == null) instance = Create<RanItemMallWindow>(canvas);
            if (instance == null) return;

            // An already open window keeps its current state. A closed one is opened through
            // OnOpened first, which selects the shop pane before the top-up switch below.
            if (!instance.IsOpen)
            {
                instance.Show();
                instance.OnOpened();
            }

            // Builds without web top-up reach the packages pane only when App Store purchases
            // are available.
            if (!RanPlatformRules.HideTopup || RanAppleIap.Available)
                instance.ShowTopupView();
        }

        /// <summary>
        /// The canvas the window lives on: the existing instance's parent, or else the root
        /// canvas with the highest sorting order.
        /// </summary>
        private static Transform FindCanvas()
        {
            // Once the window exists it always reuses its own parent, so repeated calls never move
            // it to another canvas.
            if (instance != null) return instance.transform.parent;

            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas candidate in canvases)
            {
                if (candidate == null || !candidate.isRootCanvas) continue;
                if (best == null || candidate.sortingOrder > best.sortingOrder) best = candidate;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Both requests go out on every open. Their replies arrive through the CatalogChanged and
        /// TierChanged events subscribed in OnEnable.
        /// </summary>
        private void OnOpened()
        {
            RanItemMallClient.EnsureListening();
            RanItemMallClient.SendCatalogReq();
            RanItemMallClient.SendTierInfoReq();
            // This starts the offline timer used in Update: with no catalogue after 6 seconds, the
            // offline text appears.
            catalogAskedAt = Time.unscaledTime;
            ShowShopView();
            Redraw();
        }

        /// <summary>
        /// Every subscription here has a matching removal in OnDisable. Keeping the two lists in
        /// step stops a disabled or destroyed window from receiving events.
        /// </summary>
        private void OnEnable()
        {
            RanItemMallClient.CatalogChanged += OnCatalogChanged;
            RanItemMallClient.BalanceChanged += OnBalanceChanged;
            RanItemMallClient.BuyResult += OnBuyResult;
            RanItemMallClient.CardResult += OnCardResult;
            RanItemMallClient.TopupWeb += OnTopupWeb;
            RanItemMallClient.TierChanged += OnTierChanged;
            GameSession.MoneyChanged += OnBalanceChanged;
            RanWebBoxCatalog.InfoReceived += OnWebBoxInfo;
            RanAppleIap.ProductsChanged += OnAppleProducts;
            RanAppleIap.Message += OnAppleMessage;
        }

        // Product info arrived since the catalogue last drew: rebuild on the next Update tick
        // (never directly inside the handler).
        private bool webInfoDirty;
        /// <summary>
        /// The handler only sets a flag. Update does the rebuild on the next frame, so repeated
        /// info events in one frame cost a single redraw.
        /// </summary>
        private void OnWebBoxInfo(int productId) => webInfoDirty = true;

        private void OnDisable()
        {
            RanItemMallClient.CatalogChanged -= OnCatalogChanged;
            RanItemMallClient.BalanceChanged -= OnBalanceChanged;
            RanItemMallClient.BuyResult -= OnBuyResult;
            RanItemMallClient.CardResult -= OnCardResult;
            RanItemMallClient.TopupWeb -= OnTopupWeb;
            RanItemMallClient.TierChanged -= OnTierChanged;
            GameSession.MoneyChanged -= OnBalanceChanged;
            RanWebBoxCatalog.InfoReceived -= OnWebBoxInfo;
            RanAppleIap.ProductsChanged -= OnAppleProducts;
            RanAppleIap.Message -= OnAppleMessage;
            // Hiding the window also hides any open try-on overlay, so it doesn't reappear when
            // the window is next shown.
            CloseTryOn();
        }

        /// <summary>
        /// A destroyed window releases the static slot, so the entry points create a new one next
        /// time.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        #region Build

        /// <summary>
        /// The build order sets the drawing order among siblings: the rail, grid, detail and top-up
        /// come first, then the offline overlay on top, then the numpad modal above everything.
        /// </summary>
        protected override void BuildContent()
        {
            // With the frame skin loaded the back stays transparent: the frame carries its own colour.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = RanHudSkin.WindowFrame != null ? new Color(0f, 0f, 0f, 0f) : PanelBack;
            back.raycastTarget = false;

            // ---- top strip: wallet (left) + topup (right) ----
            Text coin = TextAt(Body, "Coin", new Vector4(Design.Pad, 4f, 22f, 26f), "●", TextAnchor.MiddleCenter, Gold);
            coin.fontSize = Mathf.Max(12, Mathf.RoundToInt(17f * Scale));

            balanceText = TextAt(Body, "Balance", new Vector4(Design.Pad + 24f, 4f, 300f, 26f), string.Empty, TextAnchor.MiddleLeft, Gold);
            balanceText.fontSize = Mathf.Max(12, Mathf.RoundToInt(16f * Scale));
            balanceText.fontStyle = FontStyle.Bold;

            (Image topupButtonImage, Text topupLabel) = Button(Body, "TopupBtn",
                new Vector4(Design.Width - Design.Pad - 150f, 4f, 150f, 26f), Tr.T("เติมพอยต์"), BtnGold, OnTopupToggle);
            // The Top-up button's image and label are kept so the mode switch can relabel it and
            // the App Store build can hide it.
            this.topupFace = topupButtonImage;
            this.topupLabel = topupLabel;
            this.topupLabel.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            // On the App Store build the button is relabelled when App Store purchases are
            // available, and hidden otherwise, since the top-up pane would be empty.
            if (RanPlatformRules.HideTopup && this.topupFace != null)
            {
                if (RanAppleIap.Available)
                    this.topupLabel.text = Tr.T("ซื้อพอยต์");
                else
                    this.topupFace.gameObject.SetActive(false);
            }

            // ---- three columns ----
            BuildRail();
            // Each Build method stores its root in a field. ShowShopView and ShowTopupView then
            // toggle those roots to switch panes.
            BuildGrid();
            BuildDetail();
            BuildTopup();

            // "store temporarily offline" overlay.
            offlineText = TextAt(Body, "Offline", new Vector4(Design.GridX, 170f, Design.DetailX + Design.DetailW - Design.GridX, 40f),
                Tr.T("ร้านค้าปิดปรับปรุงชั่วคราว"), TextAnchor.MiddleCenter, TextDim);
            // The overlay starts hidden. Update shows it only in the shop pane, and ShowTopupView
            // hides it.
            offlineText.fontSize = Mathf.Max(13, Mathf.RoundToInt(18f * Scale));
            offlineText.gameObject.SetActive(false);

            // The numpad is built after every other panel so it draws above them when opened.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font, BtnGold);

            // The window opens on the shop pane. Redraw fills it from whatever catalogue the
            // client already holds.
            ShowShopView();
            Redraw();
        }

        private Image topupFace;
        private Text topupLabel;
        private RectTransform railRoot;
        private RectTransform shopRoot;
        private RectTransform detailRoot;
        private RectTransform topupRoot;
        private Text offlineText;
        private RectTransform gridContent;
        private Image detailIcon;
        private Text detailName;
        private Text detailPrice;
        private Text detailQty;
        private Text detailTotal;
        private Text detailResult;
        private Text detailHint;
        private Image buyFace;
        private Image walletFace;
        /// <summary>
        /// The total, currency and wallet are recorded when the buy is sent. OnBuyResult builds its
        /// receipt text from these values, not from the reply.
        /// </summary>
        private long lastBuyTotal;
        private bool lastBuyGold;
        private byte lastBuyWallet;
        private uint lastReqId;
        /// <summary>
        /// The buy button's full width, read once from its first layout. RedrawDetail narrows it by
        /// the wallet switch width, and starting from this stored value stops repeated redraws from
        /// shrinking it further.
        /// </summary>
        private float buyFullW;
        private Text buyLabel;
        private InputField codeField;
        private Text cardResultText;
        private RectTransform packageRoot;
        private Text statusText;
        private RanNumpadModal numpad;

        /// <summary>Top-up bonus tier panel inside the top-up view.</summary>
        private RectTransform tierRoot;
        private RectTransform tierContent;
        private Text tierBadge;
        private Text tierProgress;

        /// <summary>
        /// The rail root is empty here. RedrawRail fills it with tabs on each Redraw.
        /// </summary>
        private void BuildRail()
        {
            railRoot = Place(Body, "Rail", new Vector4(Design.Pad, Design.BodyY, Design.RailW, Design.BodyH));
            // Category tabs are rebuilt from the catalogue in RedrawRail.
        }

        /// <summary>
        /// The grid root is both the ScrollRect viewport and its mask. RedrawGrid replaces the
        /// cards inside gridContent and sets the content height.
        /// </summary>
        private void BuildGrid()
        {
            shopRoot = Place(Body, "Shop", new Vector4(Design.GridX, Design.BodyY, Design.GridW, Design.BodyH));
            Image bg = shopRoot.gameObject.AddComponent<Image>();
            BronzePanel(bg, CardBack);
            bg.raycastTarget = true;
            // RectMask2D clips cards scrolled outside the 308-unit body.
            shopRoot.gameObject.AddComponent<RectMask2D>();

            GameObject go = new("Content", typeof(RectTransform));
            go.transform.SetParent(shopRoot, false);
            gridContent = go.GetComponent<RectTransform>();
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            gridContent.offsetMin = Vector2.zero;
            gridContent.offsetMax = Vector2.zero;

            // Vertical elastic scrolling only. RanScrollDragSurface is added to the same object
            // the ScrollRect sits on.
            ScrollRect scroll = shopRoot.gameObject.AddComponent<ScrollRect>();
            shopRoot.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = gridContent;
            scroll.viewport = shopRoot;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;
        }

        /// <summary>
        /// Built once. The content rows, quantity, total, wallet and buy controls are placed here,
        /// and RedrawDetail only fills in text, colours and visibility.
        /// </summary>
        private void BuildDetail()
        {
            detailRoot = Place(Body, "Detail", new Vector4(Design.DetailX, Design.BodyY, Design.DetailW, Design.BodyH));
            Image bg = detailRoot.gameObject.AddComponent<Image>();
            BronzePanel(bg, CardBack);
            bg.raycastTarget = false;
            float w = Design.DetailW;

            RectTransform bigFrame = Place(detailRoot, "BigIcon", new Vector4(8f, 8f, 56f, 56f));
            Image frameImage = bigFrame.gameObject.AddComponent<Image>();
            frameImage.color = BtnGrey;
            if (RanHudSkin.WindowFrame != null)
            {
                frameImage.color = new Color(0.06f, 0.05f, 0.04f, 1f);
                Outline outline = bigFrame.gameObject.AddComponent<Outline>();
                outline.effectColor = BronzeEdge;
                outline.effectDistance = new Vector2(1f, -1f);
            }
            frameImage.raycastTarget = true;
            RectTransform icon = Place(bigFrame, "I", new Vector4(4f, 4f, 48f, 48f));
            detailIcon = icon.gameObject.AddComponent<Image>();
            detailIcon.preserveAspect = true;
            detailIcon.raycastTarget = false;

            // Tap the big icon to open the item-info window for the first content row.
            RanHudButton bigButton = bigFrame.gameObject.AddComponent<RanHudButton>();
            // Tapping the large icon does the same as tapping content row 0. OpenItemInfoOfRow
            // ignores the tap when the product has no items.
            bigButton.Id = "mall_bigicon";
            bigButton.Init(frameImage, null, null);
            bigButton.Released += () => OpenItemInfoOfRow(0);

            detailName = TextAt(detailRoot, "Name", new Vector4(70f, 8f, w - 78f, 36f), string.Empty, TextAnchor.UpperLeft, TextOn);
            detailName.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            detailName.fontStyle = FontStyle.Bold;
            detailName.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(detailName, 1);

            detailPrice = TextAt(detailRoot, "Price", new Vector4(70f, 46f, w - 78f - 72f, 18f), string.Empty, TextAnchor.MiddleLeft, Gold);
            detailPrice.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));

            // Try-on preview: the product's clothing set is dressed onto a copy of the player's
            // character (own hair/face, own current gear with the set overlaid per suit slot).
            RanBotWidgets.Bronze(Button(detailRoot, "TryOn", new Vector4(w - 8f - 68f, 43f, 68f, 22f), Tr.T("ลองใส่"), BtnGrey, TryOn).Item1,
                false, 22f * Scale);

            detailHint = TextAt(detailRoot, "Hint", new Vector4(8f, 68f, w - 16f, 16f), Tr.T("ในชุดนี้ (แตะไอคอนดูรายละเอียด):"), TextAnchor.MiddleLeft, TextDim);
            detailHint.fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * Scale));

            // Six rows at a 20-unit pitch span 86 to 206. A product with more than six items shows
            // only its first six.
            const float rowY = 86f;
            for (int i = 0; i < contentRows.Length; i++)
            {
                // The row index is copied per loop so each row button opens its own item.
                int captured = i;
                RectTransform rowRect = Place(detailRoot, "Row" + i, new Vector4(8f, rowY + i * 20f, w - 16f, 19f));
                Image rowBg = rowRect.gameObject.AddComponent<Image>();
                rowBg.color = new Color(1f, 1f, 1f, 0.03f);
                rowBg.raycastTarget = true;
                contentRows[i] = TextAt(rowRect, "T", new Vector4(4f, 0f, w - 24f, 19f), string.Empty, TextAnchor.MiddleLeft, TextOn);
                contentRows[i].fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
                WrapInside(contentRows[i], 1);
                RanHudButton rowButton = rowRect.gameObject.AddComponent<RanHudButton>();
                rowButton.Id = "mall_row" + i;
                rowButton.Init(rowBg, null, null);
                rowButton.Released += () => OpenItemInfoOfRow(captured);
            }
            float afterRows = rowY + contentRows.Length * 20f + 6f;

            RanBotWidgets.Bronze(Button(detailRoot, "QtyMinus", new Vector4(8f, afterRows, 32f, 30f), "-", BtnGrey, () => ChangeQty(-1)).Item1,
                false, 30f * Scale);

            RectTransform qtyRect = Place(detailRoot, "QtyBox", new Vector4(44f, afterRows, 60f, 30f));
            Image qtyBg = qtyRect.gameObject.AddComponent<Image>();
            qtyBg.color = new Color(0.04f, 0.035f, 0.030f, 1f);
            qtyBg.raycastTarget = false;
            detailQty = TextAt(qtyRect, "V", new Vector4(0f, 0f, 60f, 30f), "1", TextAnchor.MiddleCenter, TextOn);
            detailQty.fontSize = Mathf.Max(12, Mathf.RoundToInt(15f * Scale));
            detailQty.fontStyle = FontStyle.Bold;

            RanBotWidgets.Bronze(Button(detailRoot, "QtyPlus", new Vector4(108f, afterRows, 32f, 30f), "+", BtnGrey, () => ChangeQty(1)).Item1,
                false, 30f * Scale);

            detailTotal = TextAt(detailRoot, "Total", new Vector4(146f, afterRows, w - 146f - 8f, 30f), string.Empty, TextAnchor.MiddleRight, Gold);
            detailTotal.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            detailTotal.fontStyle = FontStyle.Bold;

            (Image walletImage, Text walletCaption) = Button(detailRoot, "WalletBtn", new Vector4(8f, afterRows + 36f, 104f, 34f), Tr.T("พ้อยจริง"), BtnBlue, OnWalletToggle);
            // The wallet switch and the buy button start in the same spot. RedrawDetail moves and
            // narrows the buy button when the switch is shown.
            walletFace = walletImage;
            walletLabel = walletCaption;
            walletLabel.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            WrapInside(walletLabel, 2);

            (Image buyImage, Text buyCaption) = Button(detailRoot, "BuyBtn", new Vector4(8f, afterRows + 36f, w - 16f, 34f), Tr.T("ยืนยันซื้อ"), BtnGreen, OnBuyPressed);
            // The buy button's face and label are kept so the armed state can recolour and relabel
            // them.
            buyFace = buyImage;
            buyLabel = buyCaption;

            detailResult = TextAt(detailRoot, "Result", new Vector4(8f, afterRows + 74f, w - 16f, 34f), string.Empty, TextAnchor.UpperLeft, TextDim);
            detailResult.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            detailResult.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        /// <summary>
        /// A shared button builder. It creates a coloured image with a bold centred caption and a
        /// RanHudButton whose Released event calls onClick, and it returns the face and label so
        /// callers can restyle them.
        /// </summary>
        private (Image, Text) Button(RectTransform parent, string id, Vector4 win, string caption, Color colour, Action onClick)
        {
            RectTransform rect = Place(parent, id, win);
            Image img = rect.gameObject.AddComponent<Image>();
            img.color = colour;
            img.raycastTarget = true;

            Text label = TextAt(rect, "L", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter, Color.white);
            label.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            label.fontStyle = FontStyle.Bold;

            var button = rect.gameObject.AddComponent<RanHudButton>();
            button.Id = "mall_" + id;
            button.Init(img, null, label);
            // The button id is prefixed with "mall_", so ids from different windows don't collide.
            button.Released += () => onClick.Invoke();
            return (img, label);
        }

        #endregion

        #region Modes

        /// <summary>
        /// Only the visibility and the Top-up label change here. Callers that need fresh content
        /// call Redraw themselves.
        /// </summary>
        private void ShowShopView()
        {
            topupView = false;
            if (topupLabel != null)
                topupLabel.text = RanPlatformRules.HideTopup ? Tr.T("ซื้อพอยต์") : Tr.T("เติมพอยต์");
            if (railRoot != null) railRoot.gameObject.SetActive(true);
            if (shopRoot != null) shopRoot.gameObject.SetActive(true);
            if (detailRoot != null) detailRoot.gameObject.SetActive(true);
            if (topupRoot != null) topupRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// The App Store guard here means callers can ask for the top-up pane without checking
        /// availability first.
        /// </summary>
        private void ShowTopupView()
        {
            // App Store build without App Store purchases available: the pane would be empty,
            // so stay on the shop.
            if (RanPlatformRules.HideTopup && !RanAppleIap.Available)
            {
                ShowShopView();
                return;
            }

            topupView = true;
            if (topupLabel != null)
                topupLabel.text = Tr.T("กลับร้านค้า");
            if (railRoot != null) railRoot.gameObject.SetActive(false);
            if (shopRoot != null) shopRoot.gameObject.SetActive(false);
            if (detailRoot != null) detailRoot.gameObject.SetActive(false);
            // The offline overlay spans the top-up area, and Update manages it only in the shop
            // pane, so it must be hidden here.
            if (offlineText != null) offlineText.gameObject.SetActive(false);
            if (topupRoot != null) topupRoot.gameObject.SetActive(true);

            RedrawTier();
            // The first time the pane opens, an amount of 0 asks only for the package list and
            // enabled state. OnTopupWeb then rebuilds the buttons without opening anything.
            if (!RanItemMallClient.TopupPackagesKnown)
                RanItemMallClient.SendTopupWeb(0); // just the packages/enabled query, no URL request

            if (RanPlatformRules.HideTopup)
                RanAppleIap.LoadProducts(RanItemMallClient.TopupPackages);

            RefreshTexts(null);
        }

        /// <summary>
        /// While the top-up pane shows, the same button returns to the shop and redraws it, since
        /// catalogue events may have arrived while the shop was hidden.
        /// </summary>
        private void OnTopupToggle()
        {
            if (topupView) { ShowShopView(); Redraw(); }
            else ShowTopupView();
        }

        private void OnCatalogChanged() => Redraw();

        /// <summary>
        /// Game-money receipts are checked first. After that, wallet 3 and wallet 1 each get their
        /// own line, and wallet 0 (the server's choice) gets a generic success line.
        /// </summary>
        private void OnBuyResult(bool ok, int productId, int count, string reason)
        {
            if (detailResult == null) return;
            if (ok && lastBuyGold)
            {
                detailResult.text = Tr.F("ซื้อสำเร็จ! หักเงินเกม {0:N0} · ส่งเข้าจดหมายแล้ว", lastBuyTotal);
                detailResult.color = Good;
            }
            else if (ok)
            {
                // Per-wallet receipts: 3 = locked points, 1 = real points.
                detailResult.text = lastBuyWallet == 3
                    ? Tr.F("ซื้อสำเร็จ! หักพ้อยล็อค {0:N0} · ส่งเข้าจดหมายแล้ว", lastBuyTotal)
                    : lastBuyWallet == 1
                        ? Tr.F("ซื้อสำเร็จ! หักพ้อยจริง {0:N0} · ส่งเข้าจดหมายแล้ว", lastBuyTotal)
                        : Tr.T("ซื้อสำเร็จ! ส่งเข้าจดหมายแล้ว");
                detailResult.color = Good;
            }
            else
            {
                detailResult.text = string.IsNullOrEmpty(reason) ? Tr.T("ซื้อไม่สำเร็จ") : reason;
                detailResult.color = Bad;
            }
            // Every reply disarms the button, so the next purchase again needs two taps.
            DisarmBuy();
        }

        #endregion

        #region Input

        /// <summary>
        /// Example: at 99, pressing + stays at 99; at 1, pressing - stays at 1. Any change also
        /// cancels an armed buy, so the confirmed total always matches the shown quantity.
        /// </summary>
        private void ChangeQty(int delta)
        {
            qty = Mathf.Clamp(qty + delta, 1, 99);
            DisarmBuy();
            RedrawDetail();
        }

        /// <summary>
        /// Two taps, the second within 5 seconds: spending needs an explicit confirmation step.
        /// </summary>
        private void OnBuyPressed()
        {
            var prod = SelectedProduct();
            if (prod == null) return;

            // The first tap only arms the button and, for game-money products, shows the total
            // that will be charged. Nothing is sent to the server.
            if (!buyArmed)
            {
                buyArmed = true;
                buyArmDeadline = Time.unscaledTime + 5f;
                buyFace.color = HotRed;
                buyLabel.text = Tr.T("แตะอีกครั้งเพื่อยืนยัน");
                if (prod.IsGameMoney)
                {
                    detailResult.text = Tr.F("จะหักเงินเกม {0:N0} จากตัวละครนี้ (ไม่ใช้พอยต์) แตะอีกครั้งเพื่อยืนยัน", prod.PricePoints * qty);
                    detailResult.color = Gold;
                }
                return;
            }

            // The button is disarmed before the checks below, so a failed local check also needs
            // two fresh taps.
            DisarmBuy();
            lastBuyGold = prod.IsGameMoney;
            // Example: a price of 250 with qty 3 gives lastBuyTotal = 750. That value is used for
            // the money check, the request and the receipt.
            lastBuyTotal = prod.PricePoints * qty;

            // The local game-money check stops obviously short purchases before sending. Point
            // balances are left for the server to check.
            if (lastBuyGold && GameSession.Money < lastBuyTotal)
            {
                detailResult.text = Tr.F("เงินเกมไม่พอ ต้องใช้ {0:N0}", lastBuyTotal);
                detailResult.color = Bad;
                return;
            }

            detailResult.text = Tr.T("กำลังซื้อ...");
            detailResult.color = TextDim;
            MarkPending(detailResult);
            // Explicit wallet for the purchase (0 = let the server decide); one request id rides
            // the whole buy.
            lastBuyWallet = WalletFor(prod);
            lastReqId = RanItemMallClient.NewRequestId();
            RanItemMallClient.SendBuy(prod.Id, qty, lastBuyWallet, lastReqId);
        }

        /// <summary>
        /// The wallet the selected product is bought with: 0 = follow the server, else the
        /// player's choice, else real points when they cover the price or locked points can't.
        /// Only point products on a split real/locked balance get a choice.
        /// </summary>
        private byte WalletFor(RanItemMallClient.Product prod)
        {
            // Game-money products, and point balances the client can't split into real and locked,
            // send 0 and let the server pick.
            if (prod == null || prod.Currency != 1
                || !RanItemMallClient.SplitKnown) return 0;
            // An explicit choice from the wallet switch beats the automatic rule below.
            if (payWallet != 0) return payWallet;

            // Example: a price of 100 with qty 2 gives 200. With real 150 and locked 300, wallet 3
            // is picked. With real 250, wallet 1 is picked. With real 150 and locked 100, wallet 1
            // is picked, because locked can't cover it either.
            long price = prod.PricePoints * qty;
            return RanItemMallClient.RealBalance >= price || RanItemMallClient.LockedBalance < price
                ? (byte)1
                : (byte)3;
        }

        /// <summary>
        /// The switch is based on the wallet currently in effect, including the automatic pick, so
        /// the first tap always flips what the player sees.
        /// </summary>
        private void OnWalletToggle()
        {
            var prod = SelectedProduct();
            // Two-way switch: locked pile -> real pile; anything else -> locked pile.
            payWallet = WalletFor(prod) == 3
                ? (byte)1
                : (byte)3;
            DisarmBuy();
            RedrawDetail();
        }

        /// <summary>
        /// Remembers a label's waiting text; Update replaces it with a timeout message when no
        /// reply changes it within 15 seconds.
        /// </summary>
        private void MarkPending(Text label)
        {
            // A label already waiting is replaced rather than added twice.
            if (label == null) return;
            pendingTexts.RemoveAll(p => p.label == label);
            // The label's current text is stored as the waiting text. Any later change to it, such
            // as a reply handler writing a result, counts as answered.
            pendingTexts.Add((label, label.text, Time.unscaledTime));
        }

        /// <summary>
        /// The null checks let this run before BuildDetail, because ChangeQty and the tab handlers
        /// can run early.
        /// </summary>
        private void DisarmBuy()
        {
            buyArmed = false;
            if (buyFace != null)
                buyFace.color = BtnGreen;
            if (buyLabel != null)
                buyLabel.text = Tr.T("ยืนยันซื้อ");
        }

        /// <summary>
        /// Returns null whenever the index is out of range for the current filtered list.
        /// </summary>
        private RanItemMallClient.Product SelectedProduct()
        {
            return selectedProduct >= 0 && selectedProduct < shown.Count ? shown[selectedProduct] : null;
        }

        private void OpenItemInfoOfRow(int row)
        {
            var prod = SelectedProduct();
            // Rows past the product's item count do nothing. This covers a tap on the big icon for
            // a product with no items.
            if (prod == null || row >= prod.Items.Count) return;
            var it = prod.Items[row];

            // Prefer the HUD's shared item-info window; fall back to any existing one, or a new one.
            var group = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (group != null)
                group.ItemInfo.Display(it.Mid, it.Sid, true);
            else
                (UnityEngine.Object.FindAnyObjectByType<RanItemInfoWindow>()
                    ?? Create<RanItemInfoWindow>(transform.parent))
                    .Display(it.Mid, it.Sid, true);
        }

        /// <summary>
        /// Items missing from the table show their raw ids, for example "(12,34)", so the row is
        /// never blank.
        /// </summary>
        private static string ItemName(int mid, int sid)
        {
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            return item != null ? item.Name : "(" + mid + "," + sid + ")";
        }

        #endregion

        #region Per-frame: timing rules

        private void Update()
        {
            // A closed window skips every timed rule. Buy-arm expiry, timeouts and polling only
            // advance while it is open.
            if (!IsOpen) return;

            // The flag is cleared even in the top-up pane. Returning to the shop goes through
            // OnTopupToggle's Redraw, which catches up.
            if (webInfoDirty)
            {
                webInfoDirty = false;
                if (!topupView) { RedrawGrid(); RedrawDetail(); }
            }

            // The 5-second window from OnBuyPressed ends here. Once disarmed, the next tap only
            // arms again.
            if (buyArmed && Time.unscaledTime > buyArmDeadline)
                DisarmBuy();

            // A reply that never arrives must not leave a label on its waiting text forever.
            for (int i = pendingTexts.Count - 1; i >= 0; i--)
            {
                var (label, prefix, sentAt) = pendingTexts[i];
                // Destroyed labels, and labels whose text a reply has already changed, are dropped
                // without any message.
                if (label == null || label.text != prefix) { pendingTexts.RemoveAt(i); continue; }
                // Example: a request sent at t=100 stays waiting until t=115. After that the label
                // switches to the timeout text in red.
                if (Time.unscaledTime - sentAt < 15f) continue;

                label.text = Tr.T("เซิร์ฟเวอร์ไม่ตอบกลับ กรุณาลองใหม่อีกครั้ง");
                label.color = Bad;
                pendingTexts.RemoveAt(i);
            }

            // "Store temporarily offline": an empty catalogue, or no reply after 6 seconds.
            if (!topupView && offlineText != null)
            {
                // The overlay shows in two cases: the server answered with an empty catalogue, or
                // no answer came more than 6 seconds after OnOpened asked. It never shows before
                // the first ask, because catalogAskedAt starts at -1.
                bool showOffline = (RanItemMallClient.CatalogLoaded && RanItemMallClient.Catalog.Count == 0)
                    || (!RanItemMallClient.CatalogLoaded && catalogAskedAt >= 0f && Time.unscaledTime - catalogAskedAt > 6f);
                if (offlineText.gameObject.activeSelf != showOffline) offlineText.gameObject.SetActive(showOffline);
            }

            // After opening the web top-up, poll the balance every 10 seconds while the top-up
            // pane is shown, until the watch window runs out.
            if (topupView && webWatchUntil > 0f)
            {
                // When the watch expires it is turned off. Leaving the pane pauses polling but
                // doesn't extend the watch.
                if (Time.unscaledTime > webWatchUntil) { webWatchUntil = 0f; return; }
                if (Time.unscaledTime >= nextPollAt)
                {
                    nextPollAt = Time.unscaledTime + 10f;
                    RanItemMallClient.SendTierInfoReq();
                }
            }
        }

        #endregion

        #region Render: shop view

        /// <summary>
        /// A full shop refresh in dependency order: balance, tabs, then the grid (which rebuilds
        /// `shown`), then the detail that reads from `shown`.
        /// </summary>
        private void Redraw()
        {
            // balanceText is created in BuildContent, so this guard skips any event that arrives
            // before the widgets exist.
            if (balanceText == null) return;
            RedrawBalance();
            RedrawRail();
            RedrawGrid();
            RedrawDetail();
        }

        /// <summary>
        /// RedrawBalance calls RedrawDetail but not the other way round, so balance events cannot
        /// loop.
        /// </summary>
        private void RedrawBalance()
        {
            if (balanceText == null) return;

            // The strip follows the selected product's currency, or the open tab when nothing is
            // selected. It switches between the character's money and the point balance without
            // extra state.
            if (ShowingGameMoney())
            {
                balanceText.text = Tr.F("เงินเกมในตัว {0:N0}", GameSession.Money);
                if (walletFace != null && detailName != null) RedrawDetail();
                return;
            }

            // An unknown balance shows "-" rather than a misleading 0.
            balanceText.text = !RanItemMallClient.BalanceKnown ? Tr.T("- พอยต์")
                : RanItemMallClient.SplitKnown
                    ? Tr.F("พ้อยจริง {0:N0} · ล็อค {1:N0}", RanItemMallClient.RealBalance, RanItemMallClient.LockedBalance)
                    : Tr.F("{0:N0} พอยต์", RanItemMallClient.Balance);

            // A balance change also refreshes the detail pane's wallet choice.
            if (walletFace != null && detailName != null) RedrawDetail();
        }

        /// <summary>
        /// Example: categories in catalogue order A, G, B, where every product in G costs game
        /// money, come out as G, A, B.
        /// </summary>
        private List<string> Categories()
        {
            // Distinct in order of first appearance; the catalogue itself is grouped by them.
            List<string> result = new();
            foreach (RanItemMallClient.Product p in RanItemMallClient.Catalog)
                if (!string.IsNullOrEmpty(p.Category) && !result.Contains(p.Category))
                    result.Add(p.Category);
            // "In-game currency" products sit top and gold, apart from the buyable categories.
            var gold = new List<string>();
            // Gold categories keep their relative order when moved to the front.
            foreach (string c in result) if (IsGoldCategory(c)) gold.Add(c);
            // RemoveAll with gold.Contains drops exactly the names just moved, before they are
            // reinserted at index 0.
            result.RemoveAll(gold.Contains);
            result.InsertRange(0, gold);
            return result;
        }

        /// <summary>A category all of whose products buy in-game money, not for points.</summary>
        private static bool IsGoldCategory(string cat)
        {
            // Returns false both for a category with no products and for one with any point-priced
            // product.
            bool any = false;
            foreach (RanItemMallClient.Product p in RanItemMallClient.Catalog)
            {
                if (p.Category != cat) continue;
                if (!p.IsGameMoney) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Whether the balance strip shows the game's own money: the selected product's currency,
        /// or, with nothing selected, whether a gold category tab is open.
        /// </summary>
        private bool ShowingGameMoney()
        {
            // The selected product decides first. The "All" and "New" tabs never count as gold.
            RanItemMallClient.Product selected = SelectedProduct();
            if (selected != null) return selected.IsGameMoney;
            return category != null && category != NewTab && IsGoldCategory(category);
        }

        /// <summary>
        /// A null product falls through to the points wording.
        /// </summary>
        private static string PriceText(RanItemMallClient.Product prod, long amount)
        {
            if (prod != null && prod.IsGameMoney)
                return Tr.F("{0:N0} เงินเกม", amount);
            return Tr.F("{0:N0} พอยต์", amount);
        }

        /// <summary>
        /// The rail is fully rebuilt on each Redraw, so tab colours always match the current
        /// `category`.
        /// </summary>
        private void RedrawRail()
        {
            if (railRoot == null) return;
            for (int i = railRoot.childCount - 1; i >= 0; i--)
                Destroy(railRoot.GetChild(i).gameObject);

            List<string> categories = Categories();
            // Running y offset in logical units. BuildRailTab moves it down by 32 for each tab.
            float rail = 0f;

            // "All", then "New" when any product is new, then the catalogue's categories.
            BuildRailTab(Tr.T("ทั้งหมด"), null, ref rail);
            // At most one "New" tab is added, on the first product flagged New.
            foreach (RanItemMallClient.Product product in RanItemMallClient.Catalog)
            {
                if (!product.New) continue;
                BuildRailTab(Tr.T("ใหม่"), NewTab, ref rail);
                break;
            }

            foreach (string cat in categories)
            {
                // Tabs that would run past the rail's height are left out.
                if (rail + 28f > Design.BodyH) break;
                BuildRailTab(cat, cat, ref rail);
            }
        }

        /// <summary>
        /// Each tab is 28 tall with a 32-unit pitch. With "All" and "New" at 0 and 32, categories
        /// fill 64 to 256, so seven fit (eight without "New") before y + 28 passes 308.
        /// </summary>
        private void BuildRailTab(string caption, string value, ref float y)
        {
            // Null equals null, so the "All" tab shows as active when no category is set.
            bool on = category == value;
            RectTransform tabRect = Place(railRoot, "Tab_" + caption, new Vector4(0f, y, Design.RailW, 28f));
            Image bg = tabRect.gameObject.AddComponent<Image>();
            bg.color = on ? TabOn : BtnGrey;
            bg.raycastTarget = true;
            Text label = TextAt(tabRect, "L", new Vector4(0f, 0f, Design.RailW, 28f), caption, TextAnchor.MiddleCenter, on ? TextOn : TextDim);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            RanHudButton tabButton = tabRect.gameObject.AddComponent<RanHudButton>();
            tabButton.Id = "mall_tab_" + caption;
            tabButton.Init(bg, null, label);
            // Switching tabs clears the selection and quantity, cancels an armed buy, then redraws
            // everything so the grid, detail and balance strip match the new tab.
            tabButton.Released += () =>
            {
                category = value;
                selectedProduct = -1;
                qty = 1;
                DisarmBuy();
                Redraw();
            };

            // "in-game currency" category: gold border + gold caption so they read as the odd
            // one out, apart from the buyable ones.
            if (value != null && value != NewTab && IsGoldCategory(value))
            {
                Outline ring = tabRect.gameObject.AddComponent<Outline>();
                ring.effectColor = Gold;
                ring.effectDistance = new Vector2(1.5f, -1.5f);
                if (!on) label.color = Gold;
            }
            // The pitch is 32 while tabs are 28 tall, leaving a 4-unit gap.
            y += 32f;
        }

        /// <summary>
        /// `shown` and all cards are rebuilt from the catalogue on every call. Card handlers store
        /// indices into this list.
        /// </summary>
        private void RedrawGrid()
        {
            if (gridContent == null) return;
            for (int i = gridContent.childCount - 1; i >= 0; i--)
                Destroy(gridContent.GetChild(i).gameObject);

            // Selection indices point into `shown`, so this list must be rebuilt before any card
            // captures an index.
            shown.Clear();
            foreach (RanItemMallClient.Product product in RanItemMallClient.Catalog)
            {
                // With category null every product shows. The NewTab sentinel matches products
                // flagged New, and any other value needs an exact category match.
                if (category == null || product.Category == category || (category == NewTab && product.New))
                    shown.Add(product);
            }
            // An index past the new list's end clears the selection. An index still in range keeps
            // pointing at whatever product now sits there.
            if (selectedProduct >= shown.Count) selectedProduct = -1;

            // Three columns at a 118-unit pitch put cards at x 2, 120 and 238.
            int cols = 3;
            for (int i = 0; i < shown.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                // Cards are placed row by row. Example: index 4 is column 1, row 1, at (120, 126).
                BuildCard(shown[i], i, new Vector4(2f + col * (Design.CardW + Design.CardGap), 2f + row * (Design.CardH + Design.CardGap), Design.CardW, Design.CardH));
            }

            // Ceiling division: 7 products give (7 + 2) / 3 = 3 rows.
            int rows = (shown.Count + cols - 1) / cols;
            // The content height in scaled units is 4 plus 124 per row. Three rows give (4 + 3 *
            // 124) * Scale = 376 * Scale, and that sets how far the grid scrolls.
            gridContent.sizeDelta = new Vector2(0f, (4f + rows * (118f + 6f)) * Scale);
        }

        /// <summary>
        /// Draws one card. The selected card gets the tab colour and the selected bronze look, and
        /// tapping any card selects it.
        /// </summary>
        private void BuildCard(RanItemMallClient.Product prod, int index, Vector4 win)
        {
            RectTransform cardRect = Place(gridContent, "Card" + prod.Id, win);
            Image bg = cardRect.gameObject.AddComponent<Image>();
            bg.color = index == selectedProduct ? TabOn : new Color(0.12f, 0.13f, 0.15f, 1f);
            bg.raycastTarget = true;
            // The bronze style is passed the card's scaled height and whether the card is
            // selected.
            RanBotWidgets.Bronze(bg, index == selectedProduct, win.w * Scale);

            (int mid, int sid) = prod.Items.Count > 0 ? (prod.Items[0].Mid, prod.Items[0].Sid) : (0, 0);
            // The card shows its first content item's icon. A product with no items uses ids (0,
            // 0), and any id with no table entry or sprite just hides the icon.
            RectTransform iconRect = Place(cardRect, "Icon", new Vector4((win.z - 44f) * 0.5f, 6f, 44f, 44f));
            Image icon = iconRect.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            Sprite sprite = RanItemTable.Get(mid, sid)?.Icon;
            icon.sprite = sprite;
            icon.enabled = sprite != null;

            Text name = TextAt(cardRect, "Name", new Vector4(4f, 52f, win.z - 8f, 34f), prod.Name, TextAnchor.UpperCenter, TextOn);
            name.fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * Scale));
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.verticalOverflow = VerticalWrapMode.Overflow;

            Text price = TextAt(cardRect, "Price", new Vector4(4f, win.w - 22f, win.z - 8f, 18f), PriceText(prod, prod.PricePoints), TextAnchor.MiddleCenter, Gold);
            price.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            price.fontStyle = FontStyle.Bold;

            // One badge shows HOT or NEW, with HOT taking priority when a product has both.
            if (prod.Hot || prod.New)
            {
                RectTransform badgeRect = Place(cardRect, "Badge", new Vector4(2f, 2f, 34f, 15f));
                Image badge = badgeRect.gameObject.AddComponent<Image>();
                badge.color = prod.Hot ? HotRed : NewGreen;
                badge.raycastTarget = false;
                Text badgeLabel = TextAt(badgeRect, "T", new Vector4(0, 0, 34f, 15f), prod.Hot ? "HOT" : "NEW", TextAnchor.MiddleCenter, Color.white);
                badgeLabel.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));
                badgeLabel.fontStyle = FontStyle.Bold;
            }

            if (prod.Refundable)
            {
                // The refundable badge moves down to y 19 when the HOT or NEW badge is using the
                // top-left corner.
                RectTransform refundRect = Place(cardRect, "Refundable", new Vector4(2f, prod.Hot || prod.New ? 19f : 2f, 34f, 15f));
                Image refundBadge = refundRect.gameObject.AddComponent<Image>();
                refundBadge.color = RefundTeal;
                refundBadge.raycastTarget = false;
                Text refundLabel = TextAt(refundRect, "T", new Vector4(0, 0, 34f, 15f), Tr.T("คืนได้"), TextAnchor.MiddleCenter, Color.white);
                refundLabel.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));
                refundLabel.fontStyle = FontStyle.Bold;
            }

            // Random-box products get a purple badge.
            if (RanWebBoxCatalog.IsRandomProduct(prod.Id) == true)
            {
                RectTransform randomRect = Place(cardRect, "Random", new Vector4(win.z - 36f, 2f, 34f, 15f));
                Image randomBadge = randomRect.gameObject.AddComponent<Image>();
                randomBadge.color = RandomPurple;
                randomBadge.raycastTarget = false;
                Text randomLabel = TextAt(randomRect, "T", new Vector4(0, 0, 34f, 15f), Tr.T("สุ่ม"), TextAnchor.MiddleCenter, Color.white);
                randomLabel.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));
                randomLabel.fontStyle = FontStyle.Bold;
            }

            // Cards rebuild on every RedrawGrid, so each card's handler always holds an index into
            // the current `shown`.
            RanHudButton button = cardRect.gameObject.AddComponent<RanHudButton>();
            button.Id = "mall_card" + prod.Id;
            button.Init(bg, null, null);
            // Tapping a card selects it, resets qty to 1, clears the last result, and redraws the
            // grid (for the selected look), the detail and the balance strip (whose currency may
            // change).
            int captured = index;
            button.Released += () =>
            {
                selectedProduct = captured;
                qty = 1;
                DisarmBuy();
                if (detailResult != null) detailResult.text = string.Empty;
                RedrawGrid();
                RedrawDetail();
                RedrawBalance();
            };
        }

        /// <summary>
        /// This is the only place the detail pane's contents are set. It runs after selection,
        /// quantity, wallet, balance and web info changes.
        /// </summary>
        private void RedrawDetail()
        {
            if (detailName == null) return;
            var prod = SelectedProduct();
            bool hasSelection = prod != null;

            // The icon is hidden first, so a product with no items, or one whose icon is missing,
            // never shows the previous product's icon.
            detailIcon.enabled = false;
            if (hasSelection && prod.Items.Count > 0)
            {
                Sprite sprite = RanItemTable.Get(prod.Items[0].Mid, prod.Items[0].Sid)?.Icon;
                detailIcon.sprite = sprite;
                detailIcon.enabled = sprite != null;
            }

            bool isRandom = hasSelection && RanWebBoxCatalog.IsRandomProduct(prod.Id) == true;
            // A random product's box entry is looked up by the product id under main id 2000, and
            // it supplies the draw count and per-item rates.
            RanItemTable.Item randomBox = isRandom ? RanItemTable.Get(2000, prod.Id) : null;
            // The draw count is raised to at least 1, so a missing or zero value still reads as
            // one draw.
            int drawCount = randomBox != null ? Mathf.Max(1, randomBox.DrawCount) : 1;

            detailName.text = hasSelection
                ? (isRandom ? Tr.F("[สุ่ม] {0}", prod.Name) : prod.Name)
                : Tr.T("เลือกสินค้าจากรายการ");
            detailPrice.text = hasSelection
                ? PriceText(prod, prod.PricePoints)
                    + (prod.Refundable ? "  ·  " + Tr.T("คืนได้") : string.Empty)
                : string.Empty;
            detailHint.gameObject.SetActive(hasSelection);
            detailHint.text = isRandom
                ? Tr.F("ได้กล่องสุ่ม 1 ใบ เปิดแล้วสุ่มได้ {0} ชิ้นจากรายการนี้ (แตะดูรายละเอียด):", drawCount)
                : Tr.T("ในชุดนี้ (แตะไอคอนดูรายละเอียด):");

            // Rows past the product's item count are hidden through their row object, which also
            // disables their tap targets.
            for (int i = 0; i < contentRows.Length; i++)
            {
                bool has = hasSelection && i < prod.Items.Count;
                // The text's parent is the row object built in BuildDetail, so the whole row,
                // background and button included, is shown or hidden.
                contentRows[i].transform.parent.gameObject.SetActive(has);
                if (!has) continue;
                var it = prod.Items[i];
                string line = ItemName(it.Mid, it.Sid) + " x" + it.Count;

                // Random products add each content item's drop rate when the box lists that item.
                if (isRandom && randomBox != null)
                {
                    foreach (RanItemTable.Item.RandomBoxEntry entry in randomBox.RandomBox)
                    {
                        if (entry.MainId != it.Mid || entry.SubId != it.Sid) continue;
                        // Invariant culture with "0.##": a rate of 2.5 shows as "(2.5%)" and 10 as
                        // "(10%)", whatever the device culture.
                        line += "  (" + entry.Rate.ToString("0.##", CultureInfo.InvariantCulture) + "%)";
                        break;
                    }
                }
                contentRows[i].text = line;
            }

            // Example: a price of 120 with qty 3 shows a total of 360, in game money or in points.
            detailQty.text = qty.ToString();
            detailTotal.text = !hasSelection ? string.Empty
                : prod.IsGameMoney ? Tr.F("รวม {0:N0} เงินเกม", prod.PricePoints * qty)
                : Tr.F("รวม {0:N0} พอยต์", prod.PricePoints * qty);

            // Game-money purchases are not blocked here (the server re-checks); the total only
            // turns red when the character's money falls short.
            detailTotal.color = hasSelection && prod.IsGameMoney
                    && GameSession.Money < prod.PricePoints * qty
                ? Bad
                : Gold;

            // Buying needs a selection, so the buy button hides while nothing is selected.
            buyFace.gameObject.SetActive(hasSelection);

            // The wallet switch only applies to point products on a split real/locked balance.
            bool showWallet = hasSelection && prod.Currency == 1
                && RanItemMallClient.SplitKnown;
            if (walletFace != null)
            {
                walletFace.gameObject.SetActive(showWallet);

                // The buy button shrinks to make room for the wallet switch beside it.
                RectTransform buyRect = buyFace.rectTransform;
                RectTransform walletRect = walletFace.rectTransform;
                // The full width is captured once, on the first pass before any shrinking, and
                // reused on every later pass.
                if (buyFullW <= 0f) buyFullW = buyRect.sizeDelta.x;
                // With the switch shown, the buy button moves right by the switch width plus a
                // 6-unit gap and narrows by the same amount. For example, a 220-wide button next
                // to a 104-wide switch keeps 110. With the switch hidden it goes back to x 8 at
                // full width.
                float walletW = showWallet ? walletRect.sizeDelta.x + 6f * Scale : 0f;
                buyRect.anchoredPosition = new Vector2(8f * Scale + walletW, buyRect.anchoredPosition.y);
                buyRect.sizeDelta = new Vector2(buyFullW - walletW, buyRect.sizeDelta.y);
                RectTransform labelRect = buyLabel.rectTransform;
                labelRect.sizeDelta = new Vector2(buyFullW - walletW, labelRect.sizeDelta.y);

                if (showWallet)
                {
                    // The switch uses WalletFor's result, so it reflects the player's choice or,
                    // with none made, the automatic pick.
                    bool payLocked = WalletFor(prod) == 3;
                    walletFace.color = payLocked ? BtnGrey : BtnBlue;
                    walletLabel.text = payLocked
                        ? Tr.F("[X] ใช้พ้อยล็อค\n{0:N0} · ของผูกติดตัว", RanItemMallClient.LockedBalance)
                        : Tr.F("[  ] ใช้พ้อยล็อค\nจ่ายพ้อยจริง {0:N0}", RanItemMallClient.RealBalance);
                }
            }
        }

        #endregion

        #region Render: topup view

        /// <summary>
        /// Accepts any HTML colour string that ColorUtility understands. An empty or unparsable
        /// value gives the fallback.
        /// </summary>
        private static Color TierColor(string hex, Color fallback)
        {
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color parsed))
                return parsed;
            return fallback;
        }

        /// <summary>
        /// Fills the badge, the progress text and the tier rows from the client's tier data. The
        /// whole panel hides when the table is empty or not loaded yet.
        /// </summary>
        private void RedrawTier()
        {
            if (tierRoot == null) return;
            // Without loaded tiers the panel stays hidden, and nothing below runs.
            bool hasTiers = RanItemMallClient.TierLoaded && RanItemMallClient.Tiers.Count > 0;
            if (tierRoot.gameObject.activeSelf != hasTiers) tierRoot.gameObject.SetActive(hasTiers);
            if (!hasTiers) return;

            // An empty tier name means no bonus tier yet. The badge then shows the plain-member
            // line in the dim colour.
            bool hasTier = !string.IsNullOrEmpty(RanItemMallClient.TierName);
            if (hasTier)
            {
                tierBadge.text = Tr.F("{0} +{1}% ทุกยอดเติม", Tr.Server(RanItemMallClient.TierName), Percent(RanItemMallClient.TierPercentX100));
                tierBadge.color = TierColor(RanItemMallClient.TierColorHex, Gold);
            }
            else
            {
                tierBadge.text = Tr.T("สมาชิกทั่วไป (ยังไม่มีโบนัส)");
                tierBadge.color = TextDim;
            }

            string progress = Tr.F("สะสม {0:N0} บาท", RanItemMallClient.CumulativeTHB);
            if (RanItemMallClient.NextThresholdTHB > 0)
            {
                // Example: a cumulative 3,000 with the next threshold at 5,000 shows 2,000
                // remaining. A threshold of 0 or less means the top tier has been reached.
                long remaining = RanItemMallClient.NextThresholdTHB - RanItemMallClient.CumulativeTHB;
                progress += Tr.F("\nถึง {0} อีก {1:N0} บาท", Tr.Server(RanItemMallClient.NextTierName), remaining);
            }
            else
            {
                progress += Tr.T("\nถึงระดับสูงสุดแล้ว");
            }
            tierProgress.text = progress;

            // Rows are rebuilt on each redraw, so a changed tier table never leaves stale rows.
            for (int i = tierContent.childCount - 1; i >= 0; i--)
                Destroy(tierContent.GetChild(i).gameObject);

            IReadOnlyList<RanItemMallClient.TierRow> tiers = RanItemMallClient.Tiers;
            for (int i = 0; i < tiers.Count; i++)
            {
                RanItemMallClient.TierRow tier = tiers[i];
                // The current tier is matched by name against the player's tier and highlighted
                // with a faint gold band.
                bool current = hasTier && tier.Name == RanItemMallClient.TierName;
                // Rows use a 17-unit pitch from y 1 and are 162 wide, matching the viewport width
                // set in BuildTierPanel.
                RectTransform rowRect = Place(tierContent, "Row" + i, new Vector4(0f, 1f + i * 17f, 162f, 16f));
                if (current)
                {
                    Image highlight = rowRect.gameObject.AddComponent<Image>();
                    highlight.color = new Color(1f, 0.86f, 0.36f, 0.1f);
                    highlight.raycastTarget = false;
                }

                Text nameText = TextAt(rowRect, "N", new Vector4(4f, 0f, 62f, 16f), Tr.Server(tier.Name), TextAnchor.MiddleLeft, TierColor(tier.ColorHex, TextOn));
                nameText.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));
                nameText.fontStyle = FontStyle.Bold;
                nameText.horizontalOverflow = HorizontalWrapMode.Overflow;

                Text thresholdText = TextAt(rowRect, "T", new Vector4(66f, 0f, 62f, 16f), string.Format("{0:N0}", tier.ThresholdTHB), TextAnchor.MiddleRight, TextOn);
                thresholdText.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));

                Text percentText = TextAt(rowRect, "P", new Vector4(128f, 0f, 34f, 16f), "+" + Percent(tier.PercentX100) + "%", TextAnchor.MiddleRight, Gold);
                percentText.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * Scale));
            }
            // The content height is (2 + 17 per row) * Scale. Ten tiers give 172 * Scale, more
            // than the 158-unit viewport, so they scroll.
            tierContent.sizeDelta = new Vector2(0f, (2f + tiers.Count * 17f) * Scale);
        }

        /// <summary>
        /// Turns a percentage stored times 100 into text. 1250 gives "12.5", 1005 gives "10.05",
        /// and 1000 gives "10" through the integer branch.
        /// </summary>
        private static string Percent(int x100)
        {
            if (x100 % 100 != 0)
                return (x100 / 100f).ToString("0.##");
            return (x100 / 100).ToString();
        }

        #endregion
    }
}
