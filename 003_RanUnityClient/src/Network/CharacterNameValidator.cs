namespace RanUnityClient.Network
{
    /// <summary>
    /// The character-name rules checked before CHA_NEW is sent. The server checks the same
    /// rules and answers with a <see cref="CreateCharacterCode"/>.
    /// </summary>
    public static class CharacterNameValidator
    {
        public const int MinLength = 4;
        public const int MaxLength = CreateCharacterPackets.NameInputLimit;

        public enum NameError
        {
            None,
            Empty,
            BadLength,
            BadChar,
            ThaiForm,
            Reserved,
        }

        /// <summary>Surrounding spaces are not part of a name.</summary>
        public static string Normalize(string name)
        {
            return name == null ? string.Empty : name.Trim();
        }

        /// <summary>
        /// 4 to 16 characters of English letters and digits, and Thai letters when
        /// <paramref name="allowThai"/> is set; Thai vowel and tone marks must sit on a Thai
        /// consonant; "GM" may not appear in any case.
        /// </summary>
        public static NameError Validate(string name, bool allowThai)
        {
            string n = Normalize(name);
            if (n.Length == 0) return NameError.Empty;
            if (n.Length < MinLength || n.Length > MaxLength) return NameError.BadLength;

            foreach (char c in n)
            {
                if (IsAsciiLetterOrDigit(c)) continue;
                if (allowThai && IsThaiLetter(c)) continue;
                return NameError.BadChar;
            }

            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (IsThaiMark(c))
                {
                    // A mark needs a consonant before it, or an above/below vowel carrying a
                    // tone mark on top.
                    char prev = i > 0 ? n[i - 1] : '\0';
                    bool onConsonant = IsThaiConsonant(prev);
                    bool toneOnVowel = IsThaiTone(c) && IsThaiVowelMark(prev) && i > 1 && IsThaiConsonant(n[i - 2]);
                    if (!onConsonant && !toneOnVowel) return NameError.ThaiForm;
                }
                else if (IsThaiLeadingVowel(c))
                {
                    // เ แ โ ใ ไ are written before a consonant.
                    if (i + 1 >= n.Length || !IsThaiConsonant(n[i + 1])) return NameError.ThaiForm;
                }
            }

            if (n.ToUpperInvariant().Contains("GM")) return NameError.Reserved;
            return NameError.None;
        }

        public static string DescribeError(NameError error)
        {
            switch (error)
            {
                case NameError.None:      return string.Empty;
                case NameError.Empty:     return Tr.T("กรุณาใส่ชื่อตัวละคร");
                case NameError.BadLength: return Tr.T("ชื่อต้องยาว 4-16 ตัวอักษร");
                case NameError.BadChar:   return Tr.T("ชื่อนี้ใช้ไม่ได้ - ใช้ได้เฉพาะตัวอักษรไทย อังกฤษ และตัวเลขเท่านั้น");
                case NameError.ThaiForm:  return Tr.T("รูปแบบตัวอักษรภาษาไทยไม่ถูกต้อง");
                case NameError.Reserved:  return Tr.T("ชื่อนี้ใช้ไม่ได้ - ห้ามมีคำว่า GM ในชื่อ");
                default:                  return Tr.T("ชื่อนี้ไม่สามารถใช้ได้");
            }
        }

        private static bool IsAsciiLetterOrDigit(char c)
            => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

        /// <summary>Consonants, vowels and tone marks of the Thai block (no digits or signs).</summary>
        private static bool IsThaiLetter(char c)
            => (c >= '\u0E01' && c <= '\u0E3A') || (c >= '\u0E40' && c <= '\u0E4C');

        private static bool IsThaiConsonant(char c) => c >= '\u0E01' && c <= '\u0E2E';

        private static bool IsThaiLeadingVowel(char c) => c >= '\u0E40' && c <= '\u0E44';

        /// <summary>Above and below vowels: ั ิ ี ึ ื ุ ู ฺ and ็.</summary>
        private static bool IsThaiVowelMark(char c)
            => c == '\u0E31' || (c >= '\u0E34' && c <= '\u0E3A') || c == '\u0E47';

        private static bool IsThaiTone(char c) => c >= '\u0E48' && c <= '\u0E4C';

        private static bool IsThaiMark(char c) => IsThaiVowelMark(c) || IsThaiTone(c);
    }
}
