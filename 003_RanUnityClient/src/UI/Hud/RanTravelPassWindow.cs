/*
 * Shows a pop-up with a grid of six buttons, two columns by three rows, for a time-limited travel
 * pass item: four send a travel request, one opens the friend window and one closes. ShowFor must
 * run first. It turns away an expired pass, stores the pass, and fills in the title, the
 * remaining-time hint and the tint of the last-call label. Each travel button checks the stored
 * pass against the bag again through StillValid. It then hides the window and sends the pass Guid
 * with a mode byte to RanTransportClient.TravelPassUse.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // Travel pass window: one window for the travel modes of the pass, each labelled with
    // the plain action.
    public sealed class RanTravelPassWindow : RanAtlasWindow
    {
        static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        static readonly Color TextNote = new Color(0.80f, 0.86f, 0.80f);

        static class Design
        {
            public const float Width = 440f;
            public const float Height = 372f;
            public const float Pad = 12f;
            public const float HintH = 52f;
            public const float CellW = 202f;
            public const float CellH = 84f;
            public const float Gap = 12f;
        }

        Text hint;
        Text lastCallNote;
        GameSession.OwnedItem pass;

        protected override string Title { get { return title; } }
        /// <summary>
        /// Starts as the default caption; ShowFor replaces it with the item's name, and Title reads
        /// it from here.
        /// </summary>
        string title = Tr.T("บัตรเดินทางรวม");
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float BackdropAlpha { get { return 0.45f; } }
        protected override float HeightFraction { get { return 0.70f; } }
        protected override float MaxScreenFraction { get { return 0.90f; } }

        protected override void BuildContent()
        {
            // The backing image covers the whole client area, so it sits under the gaps between
            // cells.
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            hint = TextAt(Body, "Hint", new Vector4(Design.Pad, Design.Pad,
                Design.Width - 24f, Design.HintH), string.Empty, TextAnchor.MiddleCenter,
                TextNote);
            // The font grows with Scale but never drops below 11; at Scale 0.7, 14 × 0.7 rounds to
            // 10, so 11 is used.
            hint.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            WrapInside(hint, 2);

            Cell(0, 0, "Start", Tr.T("กลับจุดเริ่ม"), () => Go(1));
            // Only this cell's label is kept, so ShowFor can grey it when there is no last call to
            // return to.
            lastCallNote = Cell(1, 0, "LastCall", Tr.T("กลับจุดเดิม"),
                () => Go(2));
            Cell(0, 1, "Friend", Tr.T("วาร์ปหาเพื่อน"), Friend);
            Cell(1, 1, "Taxi", Tr.T("แท็กซี่"), () => Go(4));
            Cell(0, 2, "Locker", Tr.T("ล็อกเกอร์"),
                () => Go(5));
            // Same grid as the travel cells, but it only hides the window and uses a lighter grey
            // tint.
            Cell(1, 2, "Close", RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), Hide,
                new Color(0.85f, 0.85f, 0.85f));
        }

        Text Cell(int col, int row, string name, string caption, Action onRelease,
            Color? tint = null)
        {
            // Worked cell for col 1, row 2: x = 12 + 214 = 226 and y = 52 + 24 + 192 = 268. The
            // cell ends at 428 by 352, inside the 440 by 372 client area.
            float x = Design.Pad + col * (Design.CellW + Design.Gap);
            float y = Design.HintH + 24f + row * (Design.CellH + Design.Gap);
            Text label = RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                Body, "TravelPass" + name, new Vector4(x, y, Design.CellW, Design.CellH),
                caption, tint ?? Color.white, onRelease).GetComponentInChildren<Text>();
            // The label comes from the button's children and may be null, so Cell can also return
            // null.
            if (label != null)
            {
                label.fontSize = Mathf.Max(14, Mathf.RoundToInt(20f * Scale));
                label.color = TextOn;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Best fit shrinks long captions between the minimum and the set size: 16 to 20 at
                // Scale 1, and never below 12.
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = Mathf.Max(12,
                    Mathf.RoundToInt(16f * Scale));
                label.resizeTextMaxSize = label.fontSize;
            }
            return label;
        }

        // Opens the window for the given pass.
        public void ShowFor(GameSession.OwnedItem owned)
        {
            long remaining = RanTravelPass.RemainingSeconds(owned);
            // On an expired pass the window stays closed and the stored pass and title are left as
            // they were.
            if (remaining <= 0L)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("บัตรเดินทางรวมหมดอายุแล้ว"));
                return;
            }
            pass = owned;
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            title = item != null ? item.Name : Tr.T("บัตรเดินทางรวม");
            hint.text = RanAutoSellPass.RemainingText(remaining) + "  ·  " +
                Tr.T("ใช้ได้ไม่จำกัดครั้ง - รถบัสใช้บัตรนี้แทนบัตรโดยสารเอง");
            if (lastCallNote != null)
                lastCallNote.color = RanTransportClient.HasLastCall
                    ? TextOn : new Color(0.62f, 0.62f, 0.64f);
            SetTitle(title);
            Show();
        }

        // True while the pass is still in the bag with time left.
        bool StillValid()
        {
            // The stored item is matched by Guid against the current bag, so a pass that was used
            // up, removed or has run out of time fails here.
            foreach (GameSession.OwnedItem o in GameSession.Bag)
            {
                if (o.Guid == pass.Guid && RanTravelPass.RemainingSeconds(o) > 0L) return true;
            }
            RanHudMobile.Instance?.ShowNotice(Tr.T("บัตรเดินทางรวมหมดอายุแล้ว"));
            Hide();
            return false;
        }

        // Closes the window before sending the request.
        void Go(byte mode)
        {
            if (!StillValid()) return;
            // HasLastCall is checked again at press time because it may change after ShowFor
            // tinted the label.
            if (mode == 2 && !RanTransportClient.HasLastCall)
            {
                RanHudMobile.Instance?.ShowNotice(RanTransportClient.ResultText(1, 4));
                return;
            }
            long guid = pass.Guid;
            Hide();
            RanTransportClient.TravelPassUse(guid, mode);
        }

        void Friend()
        {
            // The friend button still needs a valid pass, even though it sends no request itself.
            if (!StillValid()) return;
            Hide();
            // No list of its own: the player picks the friend from the friend list.
            RanHudMobile.Instance?.ShowNotice(
                Tr.T("แตะชื่อเพื่อนที่ออนไลน์ แล้วเลือก \"ไปหาเพื่อน\""));
            RanHudWindows.Instance?.ToggleFriend();
        }
    }
}
