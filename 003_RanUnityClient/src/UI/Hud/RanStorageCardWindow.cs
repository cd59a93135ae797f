/*
 * Shows a small dialog that asks which of three storage slots a storage card should be applied to.
 * BuildContent lays out a background, a centred message and three stacked buttons. ShowFor must
 * then be called to store the card's Guid and fill in the message before the window appears. Each
 * button sends that Guid with its storage number (1 to 3) to RanStorageClient.UseCard and then
 * hides the window.
 */
namespace RanUnityClient.UI.Hud
{
    using RanUnityClient.Network;
    using RanUnityClient.World;
    using UnityEngine;
    using UnityEngine.UI;
    using Text = UnityEngine.UI.Text;
    using OwnedItem = RanUnityClient.Network.GameSession.OwnedItem;

    /*
     * 보관함 판매권을 사용할 때 뜨는 1·2·3 보관함 선택창.
     */
    public sealed class RanStorageCardWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in unscaled client units. The buttons are stacked below the message block inside
        /// the 300×230 area.
        /// </summary>
        private static class Design
        {
            public const float Width = 300f;
            public const float Height = 230f;

            public const float Pad = 10f;

            public const float TextY = 8f;
            public const float TextH = 48f;

            public const float ButtonW = 280f;
            public const float ButtonH = 44f;
            public const float ButtonGap = 8f;
        }

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        private Text text;
        private long cardGuid;

        protected override string Title => RanGameWord.Get("STORAGE_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.500f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image rim = back.gameObject.AddComponent<Image>();
            rim.color = PanelBack;
            // With raycastTarget off, the background takes no pointer input, so taps reach the
            // buttons above it.
            rim.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY, Design.Width - Design.Pad * 2, Design.TextH), string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The font grows with Scale but never drops below 9. For example, Scale 0.6 gives
            // round(7.8) = 8, which is then raised to 9.
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            for (int i = 0; i < 3; i++)
            {
                // Buttons send storage numbers 1, 2 and 3, while the label lookup uses the
                // zero-based index i.
                int storageNo = 1 + i;
                // Buttons start 6 units below the text block and step by 52. That puts them at y =
                // 62, 114 and 166, and the last one ends at 210, inside the 230 height.
                float y = Design.TextY + Design.TextH + 6f + i * (Design.ButtonH + Design.ButtonGap);
                RanPartyWindowParts.RectButton(
                    Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), Body, $"Card{storageNo}",
                    new Vector4(Design.Pad, y, Design.ButtonW, Design.ButtonH),
                    RanGameWord.Get("STORAGE_CARD_NUMBER", i), Color.white,
                    () =>
                    {
                        // cardGuid is read when the button is clicked, so it is the Guid set by
                        // the most recent ShowFor.
                        RanStorageClient.UseCard(cardGuid, storageNo);
                        Hide();
                    });
            }
        }

        public void ShowFor(OwnedItem owned)
        {
            // Stored for the button callbacks, which read it later.
            cardGuid = owned.Guid;
            RanItemTable.Item meta = RanItemTable.Get(owned.MainId, owned.SubId);
            // If the item has no table entry, an empty name is formatted into the confirmation
            // text.
            text.text = RanTextFormat.Boost(RanGameText.Get("STORAGE_CHARGE_CARD_CONFIRM"), meta?.Name ?? string.Empty);
            Show();
        }
    }
}
