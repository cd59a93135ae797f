using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Hair colours. A colour travels as one packed number: 15-bit RGB, five bits each
    /// (red in bits 10-14, green 5-9, blue 0-4). 0 means untinted: the hair keeps its texture's
    /// own colour.
    /// </summary>
    public static class RanHairColor
    {
        /// <summary>One colour of the creation screen's picker.</summary>
        public struct Swatch
        {
            public int Packed;
            public string Name;

            public Swatch(int packed, string name)
            {
                Packed = packed;
                Name = name;
            }
        }

        /// <summary>The picker's colours, untinted first.</summary>
        public static Swatch[] Swatches
        {
            get
            {
                return new[]
                {
                    new Swatch(0, Tr.Pick("สีเดิม", "Natural")),
                    new Swatch(Pack(4, 3, 2), Tr.Pick("ดำ", "Black")),
                    new Swatch(Pack(14, 8, 4), Tr.Pick("น้ำตาล", "Brown")),
                    new Swatch(Pack(29, 24, 12), Tr.Pick("ทอง", "Blond")),
                    new Swatch(Pack(26, 6, 4), Tr.Pick("แดง", "Red")),
                    new Swatch(Pack(6, 12, 28), Tr.Pick("น้ำเงิน", "Blue")),
                    new Swatch(Pack(24, 24, 26), Tr.Pick("เงิน", "Silver")),
                };
            }
        }

        /// <summary>Packs 5-bit channels (0-31).</summary>
        public static int Pack(int r, int g, int b)
        {
            return ((Mathf.Clamp(r, 0, 31) << 10) | (Mathf.Clamp(g, 0, 31) << 5) | Mathf.Clamp(b, 0, 31));
        }

        public static bool IsUntinted(int packed)
        {
            return (packed & 0x7FFF) == 0;
        }

        /// <summary>The packed colour as a tint; untinted gives white, which leaves the texture as it is.</summary>
        public static Color ToColor(int packed)
        {
            if (IsUntinted(packed)) return Color.white;
            return new Color(((packed >> 10) & 31) / 31f, ((packed >> 5) & 31) / 31f, (packed & 31) / 31f, 1f);
        }

        /// <summary>
        /// The colour a hair piece of the sex and style takes: the chosen colour, reduced to its
        /// 15 colour bits. An untinted choice stays untinted.
        /// </summary>
        public static int Resolve(int packed, int sex, int style)
        {
            return packed & 0x7FFF;
        }
    }
}
