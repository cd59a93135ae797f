/*
 * Holds account-level flags for premium and GM status as static state, set by Handle from two
 * network messages and cleared by Reset. Handle returns true for the two message types it owns,
 * even when their payload is empty, and false for anything else so the caller can route it
 * elsewhere. After applying a message it raises Changed so listeners can refresh. ReadStaffTag
 * parses the optional name-and-color trailer of the GM message and falls back to the defaults.
 */
using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public static class RanOuterState
    {
        // Storage channel that comes with premium.
        public const int PremiumStorageChannel = 4;

        public static bool Premium { get; private set; }
        /// <summary>
        /// DateTime.MinValue stands for no known expiry, both initially and after Reset.
        /// </summary>
        public static DateTime PremiumUntil { get; private set; } = DateTime.MinValue;
        public static event Action Changed;

        // User levels: 11 GM, 20 GM3.
        public const int UserGm = 11;
        public const int UserGm3 = 20;

        public static int UserLevel { get; private set; }
        /// <summary>
        /// True for any level of 11 or more, which includes 20.
        /// </summary>
        public static bool IsGm => UserLevel >= UserGm;

        // Staff tag drawn above a GM's head.
        public const string StaffTagMarker = "StaffTagDev1021";
        public const string DefaultStaffTag = "GM";

        public static readonly UnityEngine.Color DefaultStaffTagColor = new(0.25f, 1.0f, 0.35f);

        // Set from NET_MSG_GM_STATE.
        public static bool GmVisible { get; private set; }
        public static string StaffTagText { get; private set; } = DefaultStaffTag;
        public static UnityEngine.Color StaffTagColor { get; private set; } = DefaultStaffTagColor;

        /// <summary>Reads the staff tag trailer: u8 nameLen, name UTF-8, then r/g/b bytes.
        /// A short or empty payload leaves the defaults and returns false.</summary>
        public static bool ReadStaffTag(byte[] p, int off, out string text, out UnityEngine.Color color)
        {
            text = DefaultStaffTag;
            color = DefaultStaffTagColor;
            // At least the length byte must be present at the offset.
            if (p == null || off < 0 || p.Length < off + 1)
            {
                return false;
            }

            int nameLen = p[off];
            // e.g. off 2 and nameLen 3 need a payload of at least 2 + 1 + 3 + 3 = 9 bytes.
            if (nameLen == 0 || p.Length < off + 1 + nameLen + 3)
            {
                return false;
            }

            string decoded;
            try
            {
                decoded = System.Text.Encoding.UTF8.GetString(p, off + 1, nameLen).Trim();
            }
            catch
            {
                return false;
            }

            // A name of only whitespace trims to empty and is rejected.
            if (decoded.Length == 0)
            {
                return false;
            }

            text = decoded;
            // The three bytes after the name become red, green and blue from 0 to 255, with alpha
            // fixed at opaque.
            color = new UnityEngine.Color32(p[off + 1 + nameLen], p[off + 2 + nameLen], p[off + 3 + nameLen], 255);
            return true;
        }

        public static void Reset()
        {
            Premium = false;
            PremiumUntil = DateTime.MinValue;
            UserLevel = 0;
            GmVisible = false;
            StaffTagText = DefaultStaffTag;
            StaffTagColor = DefaultStaffTagColor;
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PC_PREMIUM_STATE:
                    // An empty payload is claimed but changes nothing and raises no Changed event.
                    if (p is not { Length: >= 1 }) return true;
                    Premium = p[0] != 0;
                    // Expiry is eight bytes after the flag, read as Unix seconds in the machine's
                    // byte order; zero or a shorter payload means no expiry.
                    long until = p.Length >= 9 ? BitConverter.ToInt64(p, 1) : 0;
                    PremiumUntil = until > 0 ? DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime().DateTime : DateTime.MinValue;
                    UnityEngine.Debug.Log(Premium
                        ? $"[premium] active until {PremiumUntil:yyyy-MM-dd HH:mm} " +
                          $"(storage channel {PremiumStorageChannel} + one inventory line)"
                        : "[premium] not active.");
                    Changed?.Invoke();
                    return true;

                case NetMsgType.NET_MSG_GM_STATE:
                {
                    if (p is not { Length: >= 1 }) return true;
                    // Byte 0 is the user level, byte 1 the tag visibility flag, and the staff tag
                    // trailer starts at byte 2.
                    UserLevel = p[0];
                    GmVisible = p.Length >= 2 && p[1] != 0;
                    // The result is ignored because the outputs already hold the defaults on
                    // failure, so a missing tag resets text and color.
                    ReadStaffTag(p, 2, out string text, out UnityEngine.Color color);
                    StaffTagText = text;
                    StaffTagColor = color;
                    UnityEngine.Debug.Log($"[gm] UserType {UserLevel}, tag {(GmVisible ? "on" : "off")}, plate '{StaffTagText}'.");
                    Changed?.Invoke();
                    return true;
                }
            }

            return false;
        }
    }
}
