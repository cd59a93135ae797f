/*
 * Text templates are filled in one left-to-right scan that copies plain characters and replaces
 * each placeholder with a formatted argument. Boost calls Format with positional parsing on.
 * Format tries "%N%" first, then hands anything else to Directive, which parses flags, width,
 * precision, length modifiers and the type letter. Convert turns the next argument into text for
 * that type, using TryLong and TryDouble to coerce numbers and numeric strings, and Format then
 * pads it to the width. All numbers use the invariant culture, including the stand-alone CutZero
 * and Plain helpers.
 */
using System;
using System.Globalization;
using System.Text;

namespace RanUnityClient.World
{
    /// <summary>
    /// Fills the game's text templates. They come in the two forms of the original tools:
    /// positional "%1%", "%2%" (boost::format) and printf directives ("%s", "%d", "%.2f", "%I64d")
    /// that take the arguments in order; "%%" is a percent sign. A directive with no argument left
    /// stays as written, so a short argument list never throws.
    /// </summary>
    public static class RanTextFormat
    {
        /// <summary>The template with its placeholders filled from <paramref name="args"/>.</summary>
        public static string Boost(string template, params object[] args)
        {
            return Format(template, args, true);
        }

        /// <summary>The number with at most <paramref name="digits"/> decimals and no trailing zeros: 1.50 gives "1.5", 2.00 gives "2".</summary>
        public static string CutZero(float value, int digits)
        {
            return CutZero((double)value, digits);
        }

        public static string CutZero(double value, int digits)
        {
            if (digits < 0) digits = 0;
            // Halves round away from zero before formatting: CutZero(0.125, 2) gives "0.13", where
            // banker's rounding would give "0.12".
            string s = Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, CultureInfo.InvariantCulture);
            // Zeros are trimmed only when a point exists, so 120 with no digits stays "120". With
            // two digits, 1.50 goes from "1.50" to "1.5", and 2.00 goes to "2." and then "2".
            if (s.IndexOf('.') >= 0) s = s.TrimEnd('0').TrimEnd('.');
            // A negative value that rounds to zero can come out as "-0", which is shown as "0".
            return s == "-0" ? "0" : s;
        }

        /// <summary>An amount as whole digits with thousands separators (1234567 gives "1,234,567").</summary>
        public static string Plain(long value)
        {
            // N0 with the invariant culture always uses commas and no decimals; a negative amount
            // keeps its leading minus.
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The shared filler. With <paramref name="positional"/> set, "%N%" takes argument N
        /// (1-based); printf directives always take the next argument in order.
        /// </summary>
        internal static string Format(string template, object[] args, bool positional)
        {
            if (string.IsNullOrEmpty(template)) return template ?? string.Empty;
            // A null argument list acts like an empty one, so every directive stays as written.
            if (args == null) args = Array.Empty<object>();
            var sb = new StringBuilder(template.Length + 16);
            // Only printf directives advance this counter; "%N%" never does, so Boost("%2% %s",
            // "a", "b") gives "b a".
            int next = 0;
            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];
                // A '%' as the last character has nothing after it to parse and is copied as plain
                // text.
                if (c != '%' || i + 1 >= template.Length)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                if (template[i + 1] == '%')
                {
                    sb.Append('%');
                    i += 2;
                    continue;
                }
                // "%N%": a positional argument.
                if (positional)
                {
                    int j = i + 1;
                    while (j < template.Length && char.IsDigit(template[j])) j++;
                    // There must be at least one digit and a closing '%'. Text such as "%1"
                    // without the closing sign goes on to the printf parser instead.
                    if (j > i + 1 && j < template.Length && template[j] == '%')
                    {
                        int n = int.Parse(template.Substring(i + 1, j - i - 1), CultureInfo.InvariantCulture);
                        // A number outside 1..args.Length, such as "%3%" with two arguments, is
                        // copied unchanged.
                        if (n >= 1 && n <= args.Length) sb.Append(Text(args[n - 1]));
                        else sb.Append(template, i, j - i + 1);
                        i = j + 1;
                        continue;
                    }
                }
                int end;
                // When no directive follows, as in "%y", only the '%' is copied and scanning
                // resumes at the next character.
                if (!Directive(template, i, out end, out string flags, out int width, out int precision, out char type))
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                if (next >= args.Length)
                {
                    // No argument left: the directive stays visible.
                    sb.Append(template, i, end - i);
                    i = end;
                    continue;
                }
                // The argument is used up even when Convert cannot treat it as the type and falls
                // back to its plain text.
                string text = Convert(args[next++], type, flags, precision);
                // Width only pads and never truncates. '-' pads on the right, and '0' pads with
                // zeros after any sign except for 's' and 'c'. Otherwise spaces go on the left:
                // "%05d" with -42 gives "-0042".
                if (width > text.Length)
                    text = flags.IndexOf('-') >= 0 ? text.PadRight(width)
                         : flags.IndexOf('0') >= 0 && type != 's' && type != 'c' ? ZeroPad(text, width)
                         : text.PadLeft(width);
                sb.Append(text);
                i = end;
            }
            return sb.ToString();
        }

        /// <summary>Reads one printf directive at <paramref name="start"/> ('%'); false when the text there is not one.</summary>
        static bool Directive(string t, int start, out int end, out string flags, out int width, out int precision, out char type)
        {
            int i = start + 1;
            int f0 = i;
            while (i < t.Length && "-+ #0".IndexOf(t[i]) >= 0) i++;
            flags = t.Substring(f0, i - f0);
            width = 0;
            while (i < t.Length && char.IsDigit(t[i])) width = width * 10 + (t[i++] - '0');
            precision = -1;
            // A point with no digits after it gives precision 0, so "%.f" prints no decimals.
            if (i < t.Length && t[i] == '.')
            {
                i++;
                precision = 0;
                while (i < t.Length && char.IsDigit(t[i])) precision = precision * 10 + (t[i++] - '0');
            }
            // Length modifiers carry no meaning for C# values: h, l, ll, L, I64, I32, z.
            while (i < t.Length)
            {
                if ("hlLqjzt".IndexOf(t[i]) >= 0) { i++; continue; }
                // I64 and I32 are skipped only when both digits follow; a bare 'I' ends the loop
                // and is rejected as the type letter.
                if (t[i] == 'I' && i + 2 < t.Length && (t.Substring(i + 1, 2) == "64" || t.Substring(i + 1, 2) == "32")) { i += 3; continue; }
                break;
            }
            // When the text runs out, end lies past the string, but the type is then '\0' and the
            // method returns false, so end goes unused.
            end = i + 1;
            type = i < t.Length ? t[i] : '\0';
            return "sdiufFeEgGxXoc".IndexOf(type) >= 0 && type != '\0';
        }

        static string Convert(object arg, char type, string flags, int precision)
        {
            IFormatProvider inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case 's':
                {
                    string s = Text(arg);
                    // Precision cuts a string to that many characters: "%.3s" with "abcdef" gives
                    // "abc".
                    return precision >= 0 && precision < s.Length ? s.Substring(0, precision) : s;
                }
                case 'c':
                    return arg is char ch ? ch.ToString() : Text(arg);
                // 'u' is handled like 'd', so a negative value still prints with its minus sign,
                // and '+' adds a sign only to values of zero or more.
                case 'd':
                case 'i':
                case 'u':
                {
                    // A non-numeric argument, or a string that does not parse as an integer, is
                    // shown as its plain text.
                    if (!TryLong(arg, out long l)) return Text(arg);
                    string s = l.ToString(inv);
                    return flags.IndexOf('+') >= 0 && l >= 0 ? "+" + s : s;
                }
                case 'x':
                case 'X':
                case 'o':
                {
                    if (!TryLong(arg, out long l)) return Text(arg);
                    // A negative value gives its 64-bit two's-complement digits: -1 with 'x' gives
                    // sixteen f's.
                    if (type == 'o') return System.Convert.ToString(l, 8);
                    return l.ToString(type == 'x' ? "x" : "X", inv);
                }
                default:
                {
                    if (!TryDouble(arg, out double d)) return Text(arg);
                    // Without a precision, floats take 6 decimals: 1.5 with "%f" gives "1.500000".
                    int p = precision < 0 ? 6 : precision;
                    // 'g' and 'G' use .NET's G format with p significant digits, with 0 raised to
                    // 1. 'f' and 'F' both use fixed point.
                    string s = type == 'e' || type == 'E' ? d.ToString((type == 'e' ? "e" : "E") + p, inv)
                             : type == 'g' || type == 'G' ? d.ToString("G" + (p == 0 ? 1 : p), inv)
                             : d.ToString("F" + p, inv);
                    return flags.IndexOf('+') >= 0 && d >= 0 ? "+" + s : s;
                }
            }
        }

        static string ZeroPad(string text, int width)
        {
            bool sign = text.Length > 0 && (text[0] == '-' || text[0] == '+');
            return sign ? text[0] + text.Substring(1).PadLeft(width - 1, '0') : text.PadLeft(width, '0');
        }

        static string Text(object arg)
        {
            if (arg == null) return string.Empty;
            // IFormattable values use the invariant culture, so 1.5 prints "1.5" under any machine
            // locale.
            return arg is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : arg.ToString();
        }

        static bool TryLong(object arg, out long value)
        {
            switch (arg)
            {
                case int i: value = i; return true;
                case long l: value = l; return true;
                case short s: value = s; return true;
                case byte b: value = b; return true;
                case uint u: value = u; return true;
                case ulong ul: value = (long)ul; return true;
                case ushort us: value = us; return true;
                case sbyte sb: value = sb; return true;
                // Floating values are cut toward zero, so 2.9 with "%d" prints "2".
                case float f: value = (long)f; return true;
                case double d: value = (long)d; return true;
                case string s: return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                default: value = 0; return false;
            }
        }

        static bool TryDouble(object arg, out double value)
        {
            switch (arg)
            {
                case float f: value = f; return true;
                case double d: value = d; return true;
                case decimal m: value = (double)m; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                default:
                    // Integer types accepted by TryLong are widened to double; anything else makes
                    // Convert fall back to plain text.
                    if (TryLong(arg, out long l)) { value = l; return true; }
                    value = 0; return false;
            }
        }
    }
}
