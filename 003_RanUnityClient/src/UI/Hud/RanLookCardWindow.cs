using System;
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Look change cards: hair (kind 0), hair style (1), hair colour (2) and face (3) pick the
    /// new look from a list and send LOOK_CHANGE (long card guid, int kind, int value); the
    /// gender card asks once and sends GENDER_CHANGE (long card guid, int new sex).
    /// </summary>
    public sealed class RanLookCardWindow : RanPickDialog
    {
        private const int KindHair = 0, KindHairStyle = 1, KindHairColor = 2, KindFace = 3;
        // The creation screen's choices: nine hair styles and six faces for either sex.
        private const int HairStyles = 9, Faces = 6;

        private GameSession.OwnedItem card;
        private int kind;
        private bool gender;
        private readonly List<int> values = new List<int>();

        protected override string Title => Tr.T("เปลี่ยนรูปลักษณ์");

        /// <summary>Opens the look list of one card kind (0 hair, 1 hair style, 2 hair colour, 3 face).</summary>
        public void ShowFor(GameSession.OwnedItem owned, int cardKind)
        {
            card = owned;
            kind = cardKind;
            gender = false;
            values.Clear();
            var rows = new List<Choice>();
            int current;
            if (kind == KindHairColor)
            {
                current = GameSession.HairColor;
                foreach (RanHairColor.Swatch swatch in RanHairColor.Swatches)
                {
                    values.Add(swatch.Packed);
                    rows.Add(new Choice(swatch.Name));
                }
            }
            else
            {
                bool face = kind == KindFace;
                current = face ? GameSession.Face : GameSession.Hair;
                int count = face ? Faces : HairStyles;
                for (int i = 0; i < count; i++)
                {
                    values.Add(i);
                    rows.Add(new Choice(face ? Tr.F("หน้า {0}", i + 1) : Tr.F("ทรงผม {0}", i + 1)));
                }
            }
            Open(KindWord(kind), false, rows, values.IndexOf(current));
        }

        /// <summary>The gender card: one confirmation, then the other sex.</summary>
        public void ShowForGender(GameSession.OwnedItem owned)
        {
            card = owned;
            gender = true;
            values.Clear();
            Open(Tr.T("เปลี่ยนเพศตัวละคร") + "\n" + (GameSession.Sex == 0 ? Tr.T("ชาย → หญิง") : Tr.T("หญิง → ชาย")), false, null);
        }

        private static string KindWord(int kind)
        {
            switch (kind)
            {
                case KindHair: return Tr.T("เปลี่ยนทรงผม");
                case KindHairStyle: return Tr.T("เปลี่ยนทรงผม");
                case KindHairColor: return Tr.T("เปลี่ยนสีผม");
                default: return Tr.T("เปลี่ยนหน้า");
            }
        }

        protected override bool Confirm()
        {
            if (gender)
            {
                var g = new byte[12];
                BitConverter.TryWriteBytes(new Span<byte>(g, 0, 8), card.Guid);
                BitConverter.TryWriteBytes(new Span<byte>(g, 8, 4), GameSession.Sex == 0 ? 1 : 0);
                Send(NetMsgType.NET_MSG_GENDER_CHANGE, g);
                return true;
            }
            if (Picked < 0 || Picked >= values.Count) return false;
            var body = new byte[16];
            BitConverter.TryWriteBytes(new Span<byte>(body, 0, 8), card.Guid);
            BitConverter.TryWriteBytes(new Span<byte>(body, 8, 4), kind);
            BitConverter.TryWriteBytes(new Span<byte>(body, 12, 4), values[Picked]);
            Send(NetMsgType.NET_MSG_LOOK_CHANGE, body);
            return true;
        }
    }
}
