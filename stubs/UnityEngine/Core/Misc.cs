// Stand-in for the Unity engine (not the engine): Random, ColorUtility, Profiler and the Preserve attribute.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static partial class Random
    {
        private static System.Random s_Rng = new System.Random();

        public static float value => (float)s_Rng.NextDouble();

        /// <summary>A float in [min, max] (both ends included).</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)s_Rng.NextDouble();

        /// <summary>An int in [min, max): the top is excluded, as the engine does; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform: z in [-1, 1], angle in [0, 2pi).
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
        }
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }

        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA, or a color name (red, cyan, blue, ...).</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return Named(htmlString.ToLowerInvariant(), out color);
            string hex = htmlString.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            switch (hex.Length)
            {
                case 3: color = new Color32(Dup(v >> 8), Dup(v >> 4), Dup(v), 255); return true;
                case 4: color = new Color32(Dup(v >> 12), Dup(v >> 8), Dup(v >> 4), Dup(v)); return true;
                case 6: color = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255); return true;
                case 8: color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v); return true;
                default: return false;
            }
        }

        private static byte Dup(uint nibble) => (byte)((nibble & 0xF) * 17);

        private static bool Named(string name, out Color color)
        {
            uint rgb;
            switch (name)
            {
                case "red": rgb = 0xFF0000; break;
                case "cyan": case "aqua": rgb = 0x00FFFF; break;
                case "blue": rgb = 0x0000FF; break;
                case "darkblue": rgb = 0x0000A0; break;
                case "lightblue": rgb = 0xADD8E6; break;
                case "purple": rgb = 0x800080; break;
                case "yellow": rgb = 0xFFFF00; break;
                case "lime": rgb = 0x00FF00; break;
                case "fuchsia": case "magenta": rgb = 0xFF00FF; break;
                case "white": rgb = 0xFFFFFF; break;
                case "silver": rgb = 0xC0C0C0; break;
                case "grey": case "gray": rgb = 0x808080; break;
                case "black": rgb = 0x000000; break;
                case "orange": rgb = 0xFFA500; break;
                case "brown": rgb = 0xA52A2A; break;
                case "maroon": rgb = 0x800000; break;
                case "green": rgb = 0x008000; break;
                case "olive": rgb = 0x808000; break;
                case "navy": rgb = 0x000080; break;
                case "teal": rgb = 0x008080; break;
                default: color = new Color(0f, 0f, 0f, 1f); return false;
            }
            color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            return true;
        }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public sealed class PreserveAttribute : Attribute { }
}
