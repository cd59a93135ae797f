/*
 * Runs the post box window: an inbox list with a read pane beside it, and a full-size compose pane
 * that replaces both. Buttons and inbox rows call RanPostClient send methods. Replies arrive
 * through the RanPostClient and GameSession events subscribed in OnEnable, and those handlers
 * rerun Redraw or RedrawRead, which read RanPostClient.Inbox and Find again each time. shownPostId
 * links the inbox selection to the read pane. recverChaNum, attachGuid, attachCount and
 * attachMoney hold the compose draft until a send reply with result 0 clears the attachments.
 * Every widget is created in BuildContent, and Redraw does nothing while the window is closed.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// กล่องจดหมายและส่งจดหมาย
    /// </summary>
    public sealed class RanPostBoxWindow : RanAtlasWindow
    {
        /// <summary>
        /// The title comes from the game word table at index 0.
        /// </summary>
        protected override string Title { get { return RanGameWord.Get("POSTBOX_BUTTON", 0); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.88f; } }
        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.500f, 0.520f, 0.560f, 1f);
        private static readonly Color RowBack = new Color(0.135f, 0.140f, 0.155f, 1f);
        private static readonly Color TextOn = new Color(0.960f, 0.960f, 0.970f);
        private static readonly Color TextOff = new Color(0.620f, 0.630f, 0.660f);
        private static readonly Color Gold = new Color(1f, 0.860f, 0.360f);
        private static readonly Color Unread = new Color(0.55f, 0.95f, 1f);
        private static readonly Color ClaimedBadge = new Color(0.16f, 0.46f, 0.24f, 1f);
        private static readonly Color SlotBack = new Color(0.055f, 0.060f, 0.070f, 1f);
        private static readonly Color SlotEdge = new Color(0.400f, 0.420f, 0.460f, 1f);
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color RefundTint = new Color(1f, 0.8f, 0.52f);
        private static readonly Color PageTabActive = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color PageTabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color Bad = new Color(1f, 0.38f, 0.32f, 1f);
        /// <summary>
        /// Static, so all instances of this window share it. Each name check or send takes the next
        /// value and stores it in myReqId, so only the reply to the latest request is acted on. It
        /// starts at 1, so myReqId's default of 0 never matches an issued id.
        /// </summary>
        private static int reqIdSeed = 1;
        private RectTransform inboxPane;
        private RectTransform readPane;
        private RectTransform composePane;
        private Text hintText;
        private RectTransform rowContent;
        private Text rowCountText;
        /// <summary>
        /// Rows are created on demand by EnsureRows and never removed. Rows past the inbox count
        /// are only hidden.
        /// </summary>
        private readonly List<InboxRowUi> rowUis = new List<InboxRowUi>();
        private Text readTitle;
        private Text readMeta;
        private Text readContent;
        private Text readAttach;
        private Image readIcon;

        /// <summary>
        /// A value of 0 means no mail is selected. It is reset when the selected mail leaves the
        /// inbox or is part of a delete-all.
        /// </summary>
        private long shownPostId;

        private InputField recverField;
        private InputField titleField;
        private InputField contentField;
        private Text checkedText;
        private Text attachText;
        private Text feeText;

        private RanBagPanel bagPanel;
        private int bagPage;
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Filled by bagPanel.CopyRows in RedrawComposeBag. The cell indices from the tap and hold
        /// events index into this array, and a null entry means the cell holds no item.
        /// </summary>
        private readonly RanUnityClient.Network.GameSession.OwnedItem?[] bagCells =
            new RanUnityClient.Network.GameSession.OwnedItem?[300];
        private string recverName = string.Empty;
        /// <summary>
        /// A value of 0 means the receiver has not been confirmed. Any edit to the receiver field
        /// resets it, so sending requires a fresh name check after each edit.
        /// </summary>
        private int recverChaNum;
        /// <summary>
        /// A value of 0 means no item is attached. Only one item stack can be attached at a time.
        /// </summary>
        private long attachGuid;
        private int attachCount;
        private long attachMoney;
        private int myReqId;
        private RanNumpadModal numpad;
        private RectTransform refundButton;
        /// <summary>
        /// These fields hold two-press confirmation deadlines in Time.unscaledTime seconds. Each
        /// press that arms a delete opens a 4 second window for the confirming press.
        /// </summary>
        private float deleteAllArmedUntil;
        /// <summary>
        /// Binds the single-delete arm to one post id, so a confirming press on a different mail
        /// arms it again instead of deleting.
        /// </summary>
        private long deleteOneArmedId;
        private float deleteOneArmedUntil;

        /// <summary>
        /// Builds the background, then the three panes, then the numpad. Later siblings render on
        /// top in Unity UI, so the numpad created last covers the panes. The window opens on the
        /// inbox and read panes.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back",
                new Vector4(0f, 0f, Design.Width, Design.Height));
            Image back_ = back.gameObject.AddComponent<Image>();
            back_.color = PanelBack;
            back_.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            BuildInboxPane();
            BuildReadPane();
            BuildComposePane();

            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            // Subscribed once here, so every close of the window notifies RanPostClient through
            // SendBoxClose.
            Closed += RanPostClient.SendBoxClose;
            ShowPane(inboxPane);
        }

        private void BuildInboxPane()
        {
            inboxPane = Place(Body, "Inbox",
                new Vector4(0f, 0f, Design.ListW, Design.Height));
            // The viewport is RowH × RowsShown = 40 × 9 = 360 design units tall, and RectMask2D
            // clips any rows beyond that.
            RectTransform viewport = Place(inboxPane, "Rows",
                new Vector4(12f, Design.RowY, Design.ListW - 24f,
                    Design.RowH * Design.RowsShown));
            viewport.gameObject.AddComponent<RectMask2D>();
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewport, false);
            rowContent = contentGo.GetComponent<RectTransform>();
            // The content is anchored and pivoted at the top-left, so rows placed at increasing y
            // stack downward. sizeDelta is in scaled pixels, which is why the design width is
            // multiplied by Scale here and in EnsureRows.
            rowContent.anchorMin = rowContent.anchorMax = new Vector2(0f, 1f);
            rowContent.pivot = new Vector2(0f, 1f);
            rowContent.sizeDelta = new Vector2(
                (Design.ListW - 24f) * Scale, 0f);
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = rowContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped scrolling stops the list from being dragged past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f;

            rowCountText = Line(inboxPane, "RowCount",
                268f, Design.Row1Y,
                Design.SmallW, Design.ButtonH,
                string.Empty, TextAnchor.MiddleCenter, TextOff, 11);

            // The hint covers the row area. Redraw shows it only while RanPostClient.BoxOpened is
            // false and appends the unread count when there is one.
            hintText = Line(inboxPane, "Hint",
                12f, 141f, Design.ListW - 24f, 140f,
                BaseHint, TextAnchor.UpperCenter, Gold, 13);
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;

            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                inboxPane, "Compose", new Vector4(12f, Design.Row1Y, 120f, Design.ButtonH),
                RanGameWord.Get("POSTBOX_PAGE_SEND_BUTTON", 0), ButtonTint, OnComposePressed);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                inboxPane, "Refresh", new Vector4(140f, Design.Row1Y, 120f, Design.ButtonH),
                RanGameText.Get("POSTBOX_TOOLTIP_RECEIVE_REFRESH"), ButtonTint,
                () =>
                {
                    // The list is requested only when the box is open; otherwise the need-box
                    // notice is shown instead.
                    if (RanPostClient.BoxOpened) RanPostClient.SendListReq();
                    else NoticeNeedBox();
                });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                inboxPane, "TakeAll", new Vector4(12f, Design.Row2Y, 120f, Design.ButtonH),
                Tr.T("รับทั้งหมด"), ButtonTint, OnTakeAllPressed);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                inboxPane, "DeleteAll", new Vector4(140f, Design.Row2Y, 120f, Design.ButtonH),
                Tr.T("ลบทั้งหมด"), ButtonTint, OnDeleteAllPressed);
        }

        private void BuildReadPane()
        {
            readPane = Place(Body, "Read",
                new Vector4(Design.RightX, 0f, Design.RightW, Design.Height));

            // A 1-unit-wide vertical line down the left edge of the read pane separates it from
            // the list.
            Image divider = Place(readPane, "Split",
                new Vector4(0f, 8f, 1f, Design.Height - 16f)).gameObject.AddComponent<Image>();
            divider.color = SlotEdge;
            divider.raycastTarget = false;
            readTitle = Line(readPane, "Title",
                12f, 8f, Design.RightW - 24f, 30f,
                string.Empty, TextAnchor.MiddleLeft, Gold, 14);
            readMeta = Line(readPane, "Meta",
                12f, 40f, Design.RightW - 24f, 24f,
                string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            RectTransform contentBox = Place(readPane, "ContentBox",
                new Vector4(12f, 70f, Design.RightW - 24f, 200f));
            Image contentFace = contentBox.gameObject.AddComponent<Image>();
            contentFace.color = SlotBack;
            contentFace.raycastTarget = false;
            RanBagGrid.Outline(contentBox, SlotEdge);
            readContent = Line(contentBox, "Content", 8f, 4f,
                Design.RightW - 40f, 192f,
                string.Empty, TextAnchor.UpperLeft, TextOn, 12);
            // Text wraps horizontally but overflows vertically, so long mail content is not cut
            // off by the 200-unit box.
            readContent.horizontalOverflow = HorizontalWrapMode.Wrap;
            readContent.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform icon = Place(readPane, "AttachIcon",
                new Vector4(12f, 284f, 40f, 40f));
            readIcon = icon.gameObject.AddComponent<Image>();
            readIcon.preserveAspect = true;
            readIcon.raycastTarget = false;
            // The icon stays hidden until RedrawRead shows a mail with an untaken item that has an
            // icon.
            readIcon.enabled = false;
            readAttach = Line(readPane, "Attach",
                60f, 284f, Design.RightW - 84f, 40f,
                string.Empty, TextAnchor.MiddleLeft, Gold, 12);

            // The three buttons advance by ButtonW + 8: x is 12, then 160, then 308.
            float x = 12f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                readPane, "Take", new Vector4(x, Design.BottomY, Design.ButtonW, Design.ButtonH),
                Tr.T("รับของ"), ButtonTint,
                () => { if (shownPostId != 0) RanPostClient.SendTake(shownPostId, true, true); });
            x += Design.ButtonW + 8f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                readPane, "Return", new Vector4(x, Design.BottomY, Design.ButtonW, Design.ButtonH),
                Tr.T("ส่งคืน"), ButtonTint,
                () => { if (shownPostId != 0) RanPostClient.SendReturn(shownPostId); });
            x += Design.ButtonW + 8f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                readPane, "Delete", new Vector4(x, Design.BottomY, Design.ButtonW, Design.ButtonH),
                Tr.T("ลบ"), ButtonTint, OnDeleteShownPressed);
            // Placed against the right edge at x = 500 − 12 − 140 = 348. It starts hidden, and
            // RedrawRead shows it only for mails that RanItemRefund.CanOfferMail accepts.
            refundButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                readPane, "Refund",
                new Vector4(
                    Design.RightW - 12f - Design.ButtonW,
                    Design.RefundY,
                    Design.ButtonW,
                    Design.ButtonH),
                Tr.T("คืนไอเทม"),
                RefundTint,
                OnRefundShownPressed);
            refundButton.gameObject.SetActive(false);

        }

        /// <summary>
        /// Checks CanOfferMail again at press time, because the mail may have changed since the
        /// last redraw. With nothing selected the row passed is null, and CanOfferMail makes the
        /// decision.
        /// </summary>
        private void OnRefundShownPressed()
        {
            RanPostClient.PostRow row = shownPostId == 0 ? null : RanPostClient.Find(shownPostId);
            if (!RanItemRefund.CanOfferMail(row)) return;
            RanItemRefund.AskMail(row);
        }

        private void BuildComposePane()
        {
            composePane = Place(Body, "Compose",
                new Vector4(0f, 0f, Design.Width, Design.Height));

            // Field gives a single-line box limited to 16 characters. The text component it
            // outputs is not needed here.
            recverField = Field(composePane, "Recver",
                12f, 8f, 300f, Tr.T("ชื่อผู้รับ"), out _);
            // Any edit clears the confirmed receiver, so a name checked earlier can't be sent to
            // under a changed name.
            recverField.onValueChanged.AddListener(_ =>
            {
                recverChaNum = 0;
                UpdateComposeLabels();
            });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                composePane, "CheckName", new Vector4(320f, 8f, 110f, 34f),
                RanGameWord.Get("POSTBOX_PAGE_FRIENDFIND_BUTTON", 0), ButtonTint, OnCheckNamePressed);
            checkedText = Line(composePane, "Checked",
                440f, 8f, Design.Width - 452f, 34f,
                string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            titleField = Field(composePane, "Title",
                12f, 50f, 418f, Tr.T("หัวข้อ"), out _);
            // Raises the title limit above Field's default of 16 characters.
            titleField.characterLimit = 32;

            // ช่องเนื้อหาหลายบรรทัด
            RectTransform contentBox = Place(composePane, "ContentBox",
                new Vector4(12f, 92f, 418f, 120f));
            Image face = contentBox.gameObject.AddComponent<Image>();
            face.color = SlotBack;
            // Raycast target so that taps on the box reach the InputField added below.
            face.raycastTarget = true;
            RanBagGrid.Outline(contentBox, SlotEdge);
            Text textComp = TextAt(contentBox, "Text",
                new Vector4(8f, 4f, 402f, 112f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            textComp.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            textComp.supportRichText = false;
            textComp.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Built inline rather than through Field because it needs multiline input, a
            // 300-character limit and no placeholder.
            contentField = contentBox.gameObject.AddComponent<InputField>();
            contentField.textComponent = textComp;
            contentField.characterLimit = 300;
            contentField.lineType = InputField.LineType.MultiLineNewline;

            attachText = Line(composePane, "AttachLine",
                12f, 220f, 300f, 30f,
                string.Empty, TextAnchor.MiddleLeft, Gold, 12);
            WrapInside(attachText, 1);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                composePane, "ClearAttach", new Vector4(320f, 220f, 110f, 30f),
                Tr.T("เอาออก"), ButtonTint,
                () => { attachGuid = 0; attachCount = 0; UpdateComposeLabels(); });

            // Opens the numpad preset to the current money. The maximum is the character's money
            // clamped to at least 0, so a negative balance gives a maximum of 0. The callback
            // stores the value and refreshes the fee label.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                composePane, "AttachMoney", new Vector4(12f, 258f, 150f, 32f),
                RanGameText.Get("POSTBOX_TOOLTIP_SEND_MONEY"), ButtonTint,
                () => numpad.Open(
                    RanGameText.Get("POSTBOX_TOOLTIP_SEND_MONEY"),
                    attachMoney,
                    Math.Max(0L, GameSession.Money),
                    value => { attachMoney = value; UpdateComposeLabels(); }));
            feeText = Line(composePane, "Fee",
                172f, 258f, 258f, 32f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                composePane, "Send", new Vector4(12f, 300f, 140f, 38f),
                Tr.T("ส่ง"), ButtonTint,
                OnSendPressed);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                composePane, "BackToList2", new Vector4(160f, 300f, 140f, 38f),
                Tr.T("กลับ"), ButtonTint,
                () => { ShowPane(inboxPane); Redraw(); });

            // กระเป๋าขวา — cell 46px pitch 50
            float bagX = 446f;
            // The bag column runs from x 446 to x 600; the page tabs are placed relative to the
            // right edge.
            float right = 600f;
            Line(composePane, "BagTitle", bagX, 50f, right - bagX - 8f, 22f,
                RanGameText.Get("POSTBOX_TOOLTIP_SEND_ITEM"), TextAnchor.MiddleLeft, TextOn, 12);
            var bagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "postbag"
            };
            // The bag panel uses the tap-and-hold grid style with BagCols (9) columns, and its
            // cell ids are prefixed "postbag".
            bagPanel = RanBagPanel.Create(
                composePane,
                bagX,
                76f,
                (int)Design.BagCols,
                7,
                bagStyle,
                new Vector2(right, 50f),
                new Vector2(Design.BagPageW, Design.BagPageH),
                Design.BagPagePitch,
                Scale,
                Font,
                "postbag");
            // Tapping a cell attaches that item; holding a cell opens its item info.
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;
        }

        /// <summary>
        /// Creates a framed single-line InputField with a placeholder. Font sizes are scaled with a
        /// floor of 9: at Scale 0.6, 13 × 0.6 = 7.8 rounds to 8 and is raised to 9.
        /// </summary>
        private InputField Field(RectTransform parent, string name, float x, float y, float w,
            string placeholder, out Text textComp)
        {
            RectTransform box = Place(parent, name, new Vector4(x, y, w, Design.FieldH));
            Image face = box.gameObject.AddComponent<Image>();
            face.color = SlotBack;
            face.raycastTarget = true;
            RanBagGrid.Outline(box, SlotEdge);
            textComp = TextAt(box, "Text",
                new Vector4(8f, 0f, w - 16f, Design.FieldH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            textComp.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            textComp.supportRichText = false;
            Text holder = TextAt(box, "Placeholder",
                new Vector4(8f, 0f, w - 16f, Design.FieldH),
                placeholder, TextAnchor.MiddleLeft, TextOff);
            holder.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            InputField field = box.gameObject.AddComponent<InputField>();
            field.textComponent = textComp;
            field.placeholder = holder;
            field.characterLimit = 16;
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }

        /// <summary>
        /// Paired with OnDisable so the window receives events only while enabled. Inbox and bag
        /// changes trigger a full Redraw, and the take, return and delete replies share OnRowFb.
        /// </summary>
        private void OnEnable()
        {
            RanPostClient.InboxChanged += Redraw;
            RanPostClient.ReadFb += OnReadFb;
            RanPostClient.SendFb += OnSendFb;
            RanPostClient.NameChecked += OnNameChecked;
            RanPostClient.TakeFb += OnRowFb;
            RanPostClient.ReturnFb += OnRowFb;
            RanPostClient.DeleteFb += OnRowFb;
            GameSession.ItemsChanged += Redraw;
        }

        /// <summary>
        /// Removes exactly the handlers added in OnEnable, so a disabled window gets no callbacks.
        /// </summary>
        private void OnDisable()
        {
            RanPostClient.InboxChanged -= Redraw;
            RanPostClient.ReadFb -= OnReadFb;
            RanPostClient.SendFb -= OnSendFb;
            RanPostClient.NameChecked -= OnNameChecked;
            RanPostClient.TakeFb -= OnRowFb;
            RanPostClient.ReturnFb -= OnRowFb;
            RanPostClient.DeleteFb -= OnRowFb;
            GameSession.ItemsChanged -= Redraw;
        }

        /// <summary>เปิดจากตู้ไปรษณีย์ / บัตรกล่องจดหมาย</summary>
        public void ShowOpened()
        {
            // Opening from a post box or a post box card always requests the list, unlike
            // ToggleFromHud. Redraw comes after Show because Redraw returns while the window is
            // closed.
            ShowPane(inboxPane);
            Show();
            // เปิดกล่อง = โหลดจดหมายใหม่
            RanPostClient.SendListReq();
            Redraw();
        }

        /// <summary>
        /// Closes the window when it is open. Otherwise it opens on the inbox and requests the list
        /// only if the box is already open.
        /// </summary>
        public void ToggleFromHud()
        {
            if (IsOpen)
            {
                Hide();
                return;
            }

            ShowPane(inboxPane);
            Show();
            if (RanPostClient.BoxOpened) RanPostClient.SendListReq();
            Redraw();
        }

        /// <summary>
        /// Any pane other than the compose pane shows the inbox and read panes together. The null
        /// checks let this run before the panes exist.
        /// </summary>
        private void ShowPane(RectTransform pane)
        {
            bool compose = pane == composePane;
            if (inboxPane != null) inboxPane.gameObject.SetActive(!compose);
            if (readPane != null) readPane.gameObject.SetActive(!compose);
            if (composePane != null) composePane.gameObject.SetActive(compose);
        }

        /// <summary>
        /// Creates row widgets lazily until there are count rows, never deleting extras. For
        /// example, 12 mails give a content height of 12 × 40 × Scale, which scrolls past the
        /// 360-unit viewport.
        /// </summary>
        private void EnsureRows(int count)
        {
            if (rowContent == null) return;
            while (rowUis.Count < count)
            {
                // A per-iteration copy, so each row's tap handler keeps its own index. The index
                // maps to whatever inbox entry occupies that position at tap time, not to a fixed
                // post id.
                int captured = rowUis.Count;
                var row = new InboxRowUi();
                row.Root = Place(rowContent,
                    "Row" + captured,
                    new Vector4(0f, captured * Design.RowH,
                        Design.ListW - 24f, Design.RowH - 4f));
                Image back = row.Root.gameObject.AddComponent<Image>();
                back.color = RowBack;
                back.raycastTarget = true;
                RanBagGrid.Outline(row.Root, SlotEdge);
                row.Dot = Line(row.Root, "Dot", 6f, 0f, 22f, Design.RowH - 4f,
                    "●", TextAnchor.MiddleCenter, Unread, 12);
                row.Text = Line(row.Root, "Text", 32f, 0f,
                    Design.ListW - 132f, Design.RowH - 4f,
                    string.Empty, TextAnchor.MiddleLeft, TextOn, 12);
                row.Date = Line(row.Root, "Date",
                    Design.ListW - 128f, 0f, 96f, Design.RowH - 4f,
                    string.Empty, TextAnchor.MiddleRight, TextOff, 10);
                // The claimed badge sits at a fixed position inside the 376-unit row and starts
                // hidden until Redraw marks the row as claimed.
                row.Badge = Place(row.Root, "Badge",
                    new Vector4(306f, 18f, 62f, 16f));
                Image badge = row.Badge.gameObject.AddComponent<Image>();
                badge.color = ClaimedBadge;
                badge.raycastTarget = false;
                Text badgeText = Line(row.Badge, "Label",
                    0f, 0f, 62f, 16f, Tr.T("รับแล้ว"),
                    TextAnchor.MiddleCenter, Color.white, 10);
                badgeText.fontStyle = FontStyle.Bold;
                row.Badge.gameObject.SetActive(false);
                var hud = row.Root.gameObject.AddComponent<RanHudButton>();
                hud.Id = "post_row" + captured;
                hud.Init(back, null, row.Text);
                hud.Released += () => OnRowTapped(captured);
                rowUis.Add(row);
            }
            // Set on every call, including when count shrinks, so the scroll range always matches
            // the current inbox size.
            rowContent.sizeDelta = new Vector2(
                (Design.ListW - 24f) * Scale,
                count * Design.RowH * Scale);
        }

        /// <summary>
        /// Does nothing while the window is closed. Otherwise it refreshes whichever panes are
        /// active: inbox rows, the read pane, or the compose bag.
        /// </summary>
        private void Redraw()
        {
            if (!IsOpen) return;

            if (inboxPane != null && inboxPane.gameObject.activeSelf)
            {
                IReadOnlyList<RanPostClient.PostRow> inbox = RanPostClient.Inbox;
                // The hint text is rebuilt on each redraw so the unread count stays current, for
                // example with 3 unread mails it gets an extra line showing 3.
                hintText.gameObject.SetActive(!RanPostClient.BoxOpened);
                if (!RanPostClient.BoxOpened)
                    hintText.text = BaseHint + (RanPostClient.UnreadCount > 0
                        ? Tr.F("\n\nตอนนี้มีจดหมายใหม่รออยู่ {0} ฉบับ", RanPostClient.UnreadCount)
                        : string.Empty);

                EnsureRows(inbox.Count);
                if (rowCountText != null)
                    rowCountText.text = inbox.Count > Design.RowsShown
                        ? Tr.F("{0} ฉบับ (เลื่อนดู)", inbox.Count)
                        : inbox.Count > 0 ? Tr.F("{0} ฉบับ", inbox.Count) : string.Empty;
                for (int i = 0; i < rowUis.Count; i++)
                {
                    InboxRowUi row = rowUis[i];
                    bool used = i < inbox.Count;
                    row.Root.gameObject.SetActive(used);
                    if (!used) continue;

                    RanPostClient.PostRow item = inbox[i];
                    // A mail is pending while an item or money is attached and not yet taken. It
                    // counts as claimed only when nothing is pending and something was taken. An
                    // example: item taken but 500 money untaken is pending, shown in gold, with no
                    // badge. A mail with no attachments is neither, shown in normal text.
                    bool pendingAttach = ((item.HasItem && !item.ItemTaken)
                        || (item.AttachMoney > 0L && !item.MoneyTaken));
                    bool claimed = !pendingAttach
                        && (item.ItemTaken || (item.AttachMoney > 0L && item.MoneyTaken));
                    // The dot shows for rows whose State is 0, unless the row is claimed.
                    row.Dot.gameObject.SetActive(item.State == 0 && !claimed);

                    string attach = string.Empty;
                    if (item.HasItem && !item.ItemTaken) attach += Tr.T(" [ของ]");
                    if (item.AttachMoney > 0L && !item.MoneyTaken) attach += Tr.T(" [เงิน]");
                    // State 4 gets its own tag, the same one the read pane adds to the meta line.
                    if (item.State == 4) attach += Tr.T(" [ตีกลับ]");
                    row.Text.text = SysSender(item) + " - " + Sys(item, item.Title) + attach;
                    row.Text.color = claimed ? TextOff : pendingAttach ? Gold : TextOn;

                    bool urgent;
                    // Shows the send time, with the remaining time on a second line when an expiry
                    // is set. The date turns red when LeftText reports 3 days or less.
                    string left = LeftText(item.ExpireUnix, out urgent);
                    row.Date.text = left.Length > 0
                        ? DateText(item.SendUnix) + "\n" + left : DateText(item.SendUnix);
                    row.Date.color = urgent ? Bad : TextOff;
                    row.Badge.gameObject.SetActive(claimed);
                    // The date moves to the lower-right only while the claimed badge is visible.
                    row.Date.alignment = claimed
                        ? TextAnchor.LowerRight
                        : TextAnchor.MiddleRight;
                }
            }

            if (readPane != null && readPane.gameObject.activeSelf)
                RedrawRead();

            if (composePane != null && composePane.gameObject.activeSelf)
                RedrawComposeBag();
        }

        // จดหมายระบบ: หัวข้อและเนื้อหาแปลผ่าน Tr.Server
        private static string Sys(RanPostClient.PostRow r, string s)
        {
            // Titles and content of PostClass 1 mails go through Tr.Server; other mails show them
            // unchanged.
            return (r != null && r.PostClass == 1)
                ? Tr.Server(s) : s;
        }

        // ชื่อผู้ส่งของจดหมายระบบแปลด้วย ยกเว้นที่ขึ้นต้นด้วย [PM]
        private static string SysSender(RanPostClient.PostRow r)
        {
            // Same rule as Sys for sender names, but senders starting with "[PM]" are left as they
            // are. A null row yields null.
            return (r != null && r.PostClass == 1
                && r.SenderName != null && !r.SenderName.StartsWith("[PM]", StringComparison.Ordinal))
                ? Tr.Server(r.SenderName) : r?.SenderName;
        }

        /// <summary>
        /// Returns the remaining time before expiry, or an empty string with urgent false when
        /// expireUnix is 0 or less. Some examples: 108000 s left gives ceil(1.25) = 2 days and is
        /// urgent, since it is at most 259200. 5000 s gives ceil(1.39) = 2 hours. 100 s is kept at
        /// 1 hour by Math.Max. An already expired mail is urgent too.
        /// </summary>
        private static string LeftText(long expireUnix, out bool urgent)
        {
            urgent = false;
            if (expireUnix <= 0) return string.Empty;
            double left = expireUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            urgent = left <= 3 * 86400d;
            if (left <= 0) return Tr.T("หมดอายุแล้ว");
            if (left < 86400d) return Tr.F("เหลือ {0} ชม.", Math.Max(1, (int)Math.Ceiling(left / 3600d)));
            return Tr.F("เหลือ {0} วัน", (int)Math.Ceiling(left / 86400d));
        }

        /// <summary>
        /// Formats in local time as day/month hour:minute; a time of 0 or less gives an empty
        /// string.
        /// </summary>
        private static string DateText(long unix)
        {
            return unix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("dd/MM HH:mm")
                : string.Empty;
        }

        /// <summary>
        /// Shows the selected mail. If it has left the inbox, the selection is cleared and a prompt
        /// to pick a mail appears, but only when the inbox still has mails.
        /// </summary>
        private void RedrawRead()
        {
            RanPostClient.PostRow item = shownPostId != 0
                ? RanPostClient.Find(shownPostId) : null;
            if (item == null)
            {
                shownPostId = 0;
                readTitle.text = string.Empty;
                readMeta.text = string.Empty;
                readContent.text = RanPostClient.Inbox.Count > 0
                    ? Tr.T("เลือกจดหมายทางซ้ายเพื่ออ่าน") : string.Empty;
                readAttach.text = string.Empty;
                readIcon.enabled = false;
                if (refundButton != null) refundButton.gameObject.SetActive(false);
                return;
            }

            if (refundButton != null)
                refundButton.gameObject.SetActive(RanItemRefund.CanOfferMail(item));
            readTitle.text = Sys(item, item.Title);
            readMeta.text = SysSender(item) + "   " + DateText(item.SendUnix)
                + (item.State == 4 ? Tr.T("   [ตีกลับ]") : string.Empty);
            // Content comes from RanPostClient's cache and stays empty until a read reply fills
            // it.
            readContent.text = Sys(item, RanPostClient.ContentOf(shownPostId) ?? string.Empty);
            RanItemTable.Item itemRef = item.HasItem
                ? RanItemTable.Get(item.Item.MainId, item.Item.SubId)
                : null;
            readIcon.sprite = itemRef?.Icon;
            if (itemRef != null) RanItemPeek.Set(readIcon, item.Item);
            else RanItemPeek.Clear(readIcon);
            // The sprite is always assigned, but it is visible only when the item has an icon and
            // has not been taken.
            readIcon.enabled = itemRef?.Icon != null && !item.ItemTaken;

            string attach = string.Empty;
            // Uses "?" for the name when the item table has no entry for the attached item.
            if (item.HasItem)
                attach += item.ItemTaken ? Tr.T("(รับของแล้ว)")
                    : string.Format("{0} x{1}", itemRef != null ? RanItemCustom.GradedName(itemRef, item.Item) : "?",
                        item.Item.Count);
            if (item.AttachMoney > 0)
                attach += item.MoneyTaken ? Tr.T("  (รับเงินแล้ว)")
                    : Tr.F("  เงิน {0:N0}", item.AttachMoney);
            // Adds an expiry line when an expiry is set, reusing LeftText only for its text.
            if (item.ExpireUnix > 0)
            {
                bool urgent;
                attach = attach + "\n" + Tr.F("หมดอายุ {0} ({1}) - รับก่อน ไม่งั้นของหายถาวร",
                    DateText(item.ExpireUnix), LeftText(item.ExpireUnix, out urgent));
            }
            readAttach.text = attach;
        }

        /// <summary>
        /// Refuses to delete while the mail still holds an item or money. Otherwise it needs two
        /// presses on the same mail within 4 s. For example, a press at t=10 arms until 14, a press
        /// at 12 sends the delete, and a press at 15 arms again.
        /// </summary>
        private void OnDeleteShownPressed()
        {
            if (shownPostId == 0) return;
            RanPostClient.PostRow item = RanPostClient.Find(shownPostId);
            if (item != null && HasPending(item))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ยังมีของ/เงินค้างอยู่ในจดหมายฉบับนี้ - กด \"รับของ\" ก่อนแล้วค่อยลบ"));
                return;
            }

            if (deleteOneArmedId != shownPostId || Time.unscaledTime > deleteOneArmedUntil)
            {
                deleteOneArmedId = shownPostId;
                deleteOneArmedUntil = Time.unscaledTime + 4f;
                RanHudMobile.Instance?.ShowNotice(Tr.T("กดลบอีกครั้งเพื่อยืนยัน"));
                return;
            }
            // Disarms after sending, so the next press starts a new confirmation.
            deleteOneArmedId = 0;
            RanPostClient.SendDelete(shownPostId);
        }

        /// <summary>
        /// The same pending rule Redraw uses: an untaken item, or untaken money greater than 0.
        /// </summary>
        private static bool HasPending(RanPostClient.PostRow row)
        {
            return (row.HasItem && !row.ItemTaken)
                || (row.AttachMoney > 0L && !row.MoneyTaken);
        }

        /// <summary>
        /// Counts free bag cells locally and spends one per item request; money-only mails need no
        /// cell. For example, with 2 free cells, three item mails and one money-only mail give sent
        /// 3 and stuck 1.
        /// </summary>
        private void OnTakeAllPressed()
        {
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            int free = Mathf.Max(0, GameSession.UsableCells - GameSession.Bag.Count);
            int sent = 0, stuck = 0;
            foreach (RanPostClient.PostRow row in RanPostClient.Inbox)
            {
                bool wantItem = row.HasItem && !row.ItemTaken;
                bool wantMoney = row.AttachMoney > 0L && !row.MoneyTaken;
                if (!wantItem && !wantMoney) continue;
                // A mail that has both an item and money is skipped whole when no cell is free, so
                // its money is not requested either.
                if (wantItem && free <= 0) { stuck++; continue; }
                if (wantItem) free--;
                RanPostClient.SendTake(row.PostId, wantMoney, wantItem);
                sent++;
            }
            // Shows a nothing-to-take notice, a notice with how many are waiting for bag space, or
            // a progress notice.
            if (sent == 0 && stuck == 0)
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีของค้างรับในกล่องจดหมาย"));
            else if (stuck > 0)
                RanHudMobile.Instance?.ShowNotice(Tr.F("รับแล้ว {0} ฉบับ - อีก {1} ฉบับรอช่องกระเป๋าว่าง",
                    sent, stuck));
            else
                RanHudMobile.Instance?.ShowNotice(Tr.F("กำลังรับของ {0} ฉบับ", sent));
        }

        /// <summary>
        /// Collects every mail with nothing pending. The first press arms for 4 s and shows how
        /// many will be deleted; a press inside that window sends a delete for each, collecting the
        /// list again at that moment.
        /// </summary>
        private void OnDeleteAllPressed()
        {
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            var claimed = new List<long>();
            foreach (RanPostClient.PostRow row in RanPostClient.Inbox)
                if (!HasPending(row)) claimed.Add(row.PostId);
            if (claimed.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีฉบับที่ลบได้ - ต้องกดรับของให้ครบก่อน"));
                return;
            }

            // The deadline starts at 0 and returns to 0 after a delete, so the next press arms
            // again instead of deleting.
            if (Time.unscaledTime > deleteAllArmedUntil)
            {
                deleteAllArmedUntil = Time.unscaledTime + 4f;
                RanHudMobile.Instance?.ShowNotice(
                    Tr.F("กดอีกครั้งเพื่อลบ {0} ฉบับที่รับของแล้ว", claimed.Count));
                return;
            }

            deleteAllArmedUntil = 0f;
            foreach (long id in claimed)
            {
                // Clears the selection before the delete is sent, so the read pane stops showing
                // that mail.
                if (id == shownPostId) shownPostId = 0;
                RanPostClient.SendDelete(id);
            }
            RanHudMobile.Instance?.ShowNotice(Tr.F("ลบจดหมายที่รับของแล้ว {0} ฉบับ", claimed.Count));
        }

        /// <summary>
        /// The index comes from the row widget, so it is checked against the current inbox, which
        /// may have shrunk. Uncached content is requested and shown later by OnReadFb; cached
        /// content is shown at once.
        /// </summary>
        private void OnRowTapped(int index)
        {
            if (index < 0 || index >= RanPostClient.Inbox.Count) return;
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }

            RanPostClient.PostRow item = RanPostClient.Inbox[index];
            shownPostId = item.PostId;
            if (RanPostClient.ContentOf(item.PostId) == null)
                RanPostClient.SendRead(item.PostId);
            else
                RedrawRead();
        }

        /// <summary>
        /// Redraws only for a successful reply to the mail still selected, so late replies for
        /// other mails are ignored.
        /// </summary>
        private void OnReadFb(long postId, int result)
        {
            if (!IsOpen || postId != shownPostId || result != 0) return;
            RedrawRead();
        }

        /// <summary>
        /// After a successful take, return or delete, the selection is dropped if the selected mail
        /// has left the inbox. All rows are then redrawn.
        /// </summary>
        private void OnRowFb(long postId, int result)
        {
            if (!IsOpen || result != 0) return;
            // หายจาก inbox = รับแล้ว / ลบแล้ว / ตีกลับแล้ว ทั้งหมดหายออกเหมือนกัน
            if (RanPostClient.Find(postId) == null && postId == shownPostId) shownPostId = 0;
            Redraw();
        }

        /// <summary>
        /// Resets the attachments and receiver confirmation but keeps any text already typed in the
        /// receiver, title and content fields.
        /// </summary>
        private void OnComposePressed()
        {
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            attachGuid = 0;
            attachCount = 0;
            attachMoney = 0L;
            recverChaNum = 0;
            ShowPane(composePane);
            UpdateComposeLabels();
            RedrawComposeBag();
        }

        private void OnCheckNamePressed()
        {
            // The name is trimmed, so a field holding only spaces counts as empty.
            string name = recverField != null ? recverField.text.Trim() : string.Empty;
            if (name.Length == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่ชื่อผู้รับ"));
                return;
            }
            // A newer check replaces an older one; OnNameChecked ignores replies whose id is not
            // myReqId.
            myReqId = reqIdSeed++;
            // The name is stored at request time so that the check mark in UpdateComposeLabels can
            // show it once the reply arrives.
            recverName = name;
            RanPostClient.SendReqChaNum(myReqId, name);
        }

        private void OnNameChecked(int reqId, int chaNum, int userNum)
        {
            if (!IsOpen || reqId != myReqId) return;
            recverChaNum = chaNum;
            UpdateComposeLabels();
        }

        /// <summary>
        /// Needs a confirmed receiver and a non-blank trimmed title. The content may be empty and
        /// is sent untrimmed.
        /// </summary>
        private void OnSendPressed()
        {
            if (recverChaNum == 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_RECVERNAME"));
                return;
            }
            string title = titleField != null ? titleField.text.Trim() : string.Empty;
            string content = contentField != null ? contentField.text : string.Empty;
            if (title.Length == 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_TITLE"));
                return;
            }
            myReqId = reqIdSeed++;
            RanPostClient.SendPostSend(myReqId, recverChaNum, recverName,
                title, content, attachMoney, attachGuid, attachCount);
        }

        /// <summary>
        /// Acts only on the reply to this window's latest send. A non-zero result leaves the draft
        /// unchanged. On success it clears the title, content and attachments and returns to the
        /// inbox, while the confirmed receiver is kept.
        /// </summary>
        private void OnSendFb(int reqId, int result, long fee)
        {
            if (!IsOpen || reqId != myReqId) return;
            if (result != 0)
            {
                return;
            }
            if (titleField != null) titleField.text = string.Empty;
            if (contentField != null) contentField.text = string.Empty;
            attachGuid = 0;
            attachCount = 0;
            attachMoney = 0L;
            ShowPane(inboxPane);
            Redraw();
        }

        // ---------- กระเป๋าฝั่งส่ง ----------

        private void OnBagCellTapped(int cell)
        {
            // Checks run in order: trade rules (only when the item table knows the item), then the
            // bound flag, then stack size. Tapping another item replaces the current attachment.
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            RanUnityClient.Network.GameSession.OwnedItem own = bagCells[cell].Value;
            RanItemTable.Item it = RanItemTable.Get(own.MainId, own.SubId);
            if (it != null && !RanTradeRules.CanExchange(it, own))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_TRADING"));
                return;
            }
            if (own.IsBound)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ"));
                return;
            }
            if (own.Count > 1)
            {
                // The numpad is preset and capped to the stack count. The attachment changes only
                // when a value is confirmed, so cancelling keeps the previous one.
                numpad.Open(RanGameText.Get("SPLIT_ITEM"), own.Count, own.Count,
                    n => { attachGuid = own.Guid; attachCount = (int)n; UpdateComposeLabels(); }, 1L);
            }
            else
            {
                attachGuid = own.Guid;
                attachCount = 1;
                UpdateComposeLabels();
            }
        }

        private void OnBagCellHeld(int cell)
        {
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            // The item info window is looked up in the parents first, then anywhere in the scene;
            // if neither is found, nothing is shown.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>()
                ?? FindAnyObjectByType<RanHudWindows>();
            hud?.ItemInfo.Display(bagCells[cell].Value);
        }

        /// <summary>
        /// Draws the bag with the attached item's cell marked, then copies the drawn rows into
        /// bagCells. This keeps tap and hold indices aligned with what is on screen.
        /// </summary>
        private void RedrawComposeBag()
        {
            if (bagPanel == null) return;
            bagPanel.Draw(row => (row.Guid == attachGuid, null, null));
            bagPanel.CopyRows(bagCells);
        }

        /// <summary>
        /// Refreshes the check mark, attachment line and fee estimate from the draft fields. The
        /// fee is 1000, plus 1000 with an item, plus 0.2% of the money, truncated. For example, an
        /// item plus 50,000 money gives 1000 + 1000 + 100 = 2100.
        /// </summary>
        private void UpdateComposeLabels()
        {
            if (checkedText != null)
                checkedText.text = recverChaNum != 0 ? "✓ " + recverName : string.Empty;
            if (attachText != null)
            {
                if (attachGuid == 0)
                {
                    attachText.text = Tr.T("ไม่มีไอเทมแนบ");
                }
                else
                {
                    RanUnityClient.Network.GameSession.OwnedItem own =
                        RanMarketClient.FindBagItem(attachGuid);
                    RanItemTable.Item it = RanItemTable.Get(own.MainId, own.SubId);
                    attachText.text = string.Format("{0} x{1}", it != null ? it.Name : "?", attachCount);
                }
            }
            if (feeText != null)
            {
                long fee = 1000 + (attachGuid != 0 ? 1000 : 0) + (long)(attachMoney * 0.002);
                feeText.text = Tr.F("เงินแนบ {0:N0}   ค่าส่ง ~{1:N0}", attachMoney, fee);
            }
        }

        /// <summary>
        /// Instructions for opening the box, shown in the inbox hint while the box is closed.
        /// </summary>
        private static string BaseHint
        {
            get
            {
                return Tr.T("ยังไม่ได้เปิดกล่องจดหมาย จึงยังดึงจดหมายมาแสดงไม่ได้\n\nเปิดได้ 2 ทาง\n1. เดินไปแตะ \"ตู้ไปรษณีย์\" ที่อยู่ตามเมือง\n2. ใช้ \"บัตรกล่องจดหมาย\" ในกระเป๋า เปิดได้ทุกที่\n\nของที่ซื้อจากไอเทมมอลล์รออยู่ในกล่อง ไม่หายไปไหน");
            }
        }

        /// <summary>
        /// The one notice shown by every action that needs an opened box.
        /// </summary>
        private static void NoticeNeedBox()
        {
            RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเปิดกล่องจดหมายก่อน - แตะตู้ไปรษณีย์ในเมือง หรือใช้บัตรกล่องจดหมาย"));
        }

        /// <summary>
        /// Creates a non-interactive Text at design coordinates. Its font size is size × Scale
        /// rounded, with no minimum, unlike Field. raycastTarget is off so taps pass through to the
        /// buttons and rows underneath.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h,
            string text, TextAnchor anchor, Color colour, int size)
        {
            RectTransform t = Place(parent, name, new Vector4(x, y, w, h));
            Text line = t.gameObject.AddComponent<Text>();
            line.font = Font;
            line.fontSize = Mathf.RoundToInt(size * Scale);
            line.alignment = anchor;
            line.color = colour;
            line.text = text;
            line.raycastTarget = false;
            line.horizontalOverflow = HorizontalWrapMode.Overflow;
            line.verticalOverflow = VerticalWrapMode.Overflow;
            return line;
        }

        /// <summary>
        /// The widgets of one inbox row, kept and reused across redraws by index.
        /// </summary>
        private sealed class InboxRowUi
        {
            public RectTransform Root;
            public Text Dot;
            public Text Text;
            public Text Date;
            public RectTransform Badge;
        }

        /// <summary>
        /// Layout in design units before Scale is applied. RowH × RowsShown = 360 sets the list
        /// viewport height, and RightX equals ListW so the read pane starts where the list ends.
        /// </summary>
        private static class Design
        {
            public const float Width = 900f;
            public const float Height = 470f;
            public const float RowY = 8f;
            public const float RowH = 40f;
            public const float RowsShown = 9f;
            public const float BottomY = 424f;
            public const float ButtonW = 140f;
            public const float ButtonH = 38f;
            public const float RefundY = 340f;
            public const float ListW = 400f;
            public const float RightX = 400f;
            public const float RightW = 500f;
            public const float SmallW = 120f;
            public const float Row1Y = 376f;
            public const float Row2Y = 418f;
            public const float FieldH = 34f;
            public const float BagCell = 46f;
            public const float BagPitch = 50f;
            public const float BagCols = 9f;
            public const float BagRows = 3f;
            public const float BagPageW = 44f;
            public const float BagPageH = 22f;
            public const float BagPagePitch = 48f;
        }
    }
}
