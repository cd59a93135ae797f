using System;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Rename card: the new character name is typed, checked by the creation rules and sent with
    /// the card (RENAME_REQ: long card guid, name). The server answers with RENAME_FB.
    /// </summary>
    public sealed class RanRenameWindow : RanPickDialog
    {
        private GameSession.OwnedItem card;

        protected override string Title => Tr.T("เปลี่ยนชื่อตัวละคร");

        /// <summary>Opens for one rename card from the bag.</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            card = owned;
            Open(Tr.F("ชื่อปัจจุบัน: {0}\nพิมพ์ชื่อใหม่ 4-{1} ตัว", GameSession.Name, CharacterNameValidator.MaxLength),
                true, null);
        }

        protected override bool Confirm()
        {
            string name = CharacterNameValidator.Normalize(FieldText);
            CharacterNameValidator.NameError error = CharacterNameValidator.Validate(name, true);
            if (error != CharacterNameValidator.NameError.None)
            {
                RanTradeClient.Refuse(CharacterNameValidator.DescribeError(error));
                return false;
            }
            if (string.Equals(name, GameSession.Name, StringComparison.OrdinalIgnoreCase))
            {
                RanTradeClient.Refuse(Tr.T("ชื่อนี้มีผู้ใช้แล้ว"));
                return false;
            }
            Send(NetMsgType.NET_MSG_RENAME_REQ, Join(BitConverter.GetBytes(card.Guid), Str(name)));
            return true;
        }
    }
}
