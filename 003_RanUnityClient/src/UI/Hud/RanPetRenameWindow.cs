using System;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Pet rename card: the summoned pet's new name is typed and sent with the card
    /// (PET_RENAME: long card guid, name). The server answers with PET_RENAME_FB.
    /// </summary>
    public sealed class RanPetRenameWindow : RanPickDialog
    {
        // The same bounds the rename answer's refusal names (4 to 12, no spaces).
        private const int MinLength = 4, MaxLength = 12;

        private GameSession.OwnedItem card;

        protected override string Title => Tr.T("เปลี่ยนชื่อสัตว์เลี้ยง");

        /// <summary>Opens for one pet rename card from the bag.</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            card = owned;
            Open(Tr.F("ชื่อต้องยาว 4-{0} ตัว ห้ามเว้นวรรค", MaxLength), true, null);
        }

        protected override bool Confirm()
        {
            string name = FieldText;
            if (name.Length < MinLength || name.Length > MaxLength || name.IndexOf(' ') >= 0)
            {
                RanTradeClient.Refuse(Tr.F("ชื่อต้องยาว 4-{0} ตัว ห้ามเว้นวรรค", MaxLength));
                return false;
            }
            Send(NetMsgType.NET_MSG_PET_RENAME, Join(BitConverter.GetBytes(card.Guid), Str(name)));
            return true;
        }
    }
}
