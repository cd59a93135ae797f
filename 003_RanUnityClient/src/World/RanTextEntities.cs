using System.Globalization;
using System.Text;

namespace RanUnityClient.World
{
    /// <summary>
    /// The exported text tables keep some characters as HTML entities (&amp;amp;, &amp;lt;,
    /// &amp;#3585;, &amp;#x0E01;). DecodeJson turns them back into characters inside a JSON text,
    /// escaping a decoded quote or backslash so the JSON stays valid.
    /// </summary>
    public static class RanTextEntities
    {
        public static string DecodeJson(string json)
        {
            if (string.IsNullOrEmpty(json) || json.IndexOf('&') < 0) return json;
            var sb = new StringBuilder(json.Length);
            int i = 0;
            while (i < json.Length)
            {
                char c = json[i];
                int semi = c == '&' ? json.IndexOf(';', i + 1) : -1;
                // Entities are short; an '&' with no ';' close by is kept as it is.
                if (semi < 0 || semi - i > 10)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                string decoded = Decode(json.Substring(i + 1, semi - i - 1));
                if (decoded == null)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                foreach (char d in decoded)
                {
                    if (d == '"') sb.Append("\\\"");
                    else if (d == '\\') sb.Append("\\\\");
                    else if (d == '\n') sb.Append("\\n");
                    else if (d == '\r') sb.Append("\\r");
                    else if (d == '\t') sb.Append("\\t");
                    else sb.Append(d);
                }
                i = semi + 1;
            }
            return sb.ToString();
        }

        /// <summary>The text of one entity body (between '&amp;' and ';'), or null when it is not one.</summary>
        static string Decode(string name)
        {
            switch (name)
            {
                case "amp": return "&";
                case "lt": return "<";
                case "gt": return ">";
                case "quot": return "\"";
                case "apos": return "'";
                case "nbsp": return "\u00A0";
            }
            if (name.Length < 2 || name[0] != '#') return null;
            int code;
            bool ok = name[1] == 'x' || name[1] == 'X'
                ? int.TryParse(name.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                : int.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out code);
            if (!ok || code < 0 || code > 0x10FFFF) return null;
            return char.ConvertFromUtf32(code >= 0xD800 && code <= 0xDFFF ? 0xFFFD : code);
        }
    }
}
