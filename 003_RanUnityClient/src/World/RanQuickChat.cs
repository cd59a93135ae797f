/*
 * Keeps ten short chat presets per device in PlayerPrefs and sends a chosen one through the
 * regular chat manager, with rate limiting. Get returns the saved text, or a translated built-in
 * default for the first five slots. Set puts the text on one line and truncates it but does not
 * write it to disk; Save flushes PlayerPrefs. Send enforces a one-second gap between any two sends
 * and a five-second gap before the same text can repeat, using static fields and unscaled time.
 */
using UnityEngine;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// ข้อความด่วน 10 ช่อง ยิงด้วย Alt + 1..9 / Alt + 0
    /// เก็บใน PlayerPrefs ต่อเครื่อง
    /// </summary>
    public static class RanQuickChat
    {
        public const int Slots = 10;
        public const int MaxLength = 60;

        /// <summary>
        /// Key prefix followed by the slot index, for example "Ran_QuickChat_3".
        /// </summary>
        const string Pref = "Ran_QuickChat_";

        /// <summary>เว้นระหว่างข้อความ - กันคนรัว</summary>
        const float MinInterval = 1f;
        /// <summary>ข้อความเดิมซ้ำ ต้องรออีกเท่านี้</summary>
        const float SameTextInterval = 5f;

        /// <summary>
        /// Only five defaults, so slots 5 to 9 start empty.
        /// </summary>
        static readonly string[] Defaults =
        {
            "ถอยก่อน ตั้งหลักจุดเดิม",
            "บุก! ตามมาเลย",
            "ช่วยด้วย โดนรุม",
            "ขอฮีล / ขอบัพหน่อย",
            "รวมพลที่จุดเกิด",
        };

        /// <summary>
        /// Starts far in the past so the first send passes both intervals.
        /// </summary>
        static float lastSentAt = -100f;
        static string lastText = string.Empty;

        public static string Get(int slot)
        {
            if (slot < 0 || slot >= Slots) return string.Empty;
            // Defaults are translated when read, so an unset slot follows the current language; a
            // slot saved as an empty string returns empty, not the default.
            return PlayerPrefs.GetString(Pref + slot, slot < Defaults.Length ? Tr.T(Defaults[slot]) : string.Empty);
        }

        public static void Set(int slot, string text)
        {
            if (slot < 0 || slot >= Slots) return;
            // Line breaks become spaces so the preset stays on one chat line; trimming comes
            // before truncation, so the 60-character limit applies to the trimmed text.
            text = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            // Persisted only when Save or PlayerPrefs.Save is called.
            PlayerPrefs.SetString(Pref + slot, text);
        }

        public static void Save() { PlayerPrefs.Save(); }

        public static string DefaultOf(int slot)
        {
            return slot >= 0 && slot < Defaults.Length ? Tr.T(Defaults[slot]) : string.Empty;
        }

        /// <summary>ลำดับในตาราง = ปุ่มที่กด (ช่องที่ 10 = ปุ่ม 0)</summary>
        public static string KeyLabel(int slot)
        {
            // Slot 0 gives "Alt + 1" and slot 9 gives "Alt + 0".
            return slot == 9 ? "Alt + 0" : "Alt + " + (slot + 1);
        }

        /// <summary>ส่งข้อความช่องนี้ผ่านแชตปกติ คืน false ถ้าส่งไม่ได้</summary>
        public static bool Send(int slot)
        {
            string text = Get(slot);
            if (string.IsNullOrWhiteSpace(text))
            {
                // The notice shows the key digit, which is 0 for slot 9.
                RanHudMobile.Instance?.ShowNotice(Tr.F("ข้อความด่วนช่อง {0} ยังว่าง - ตั้งได้ที่ปุ่มแชทด่วน", slot == 9 ? 0 : slot + 1));
                return false;
            }

            // A send inside the one-second gap is rejected without any notice.
            if (Time.unscaledTime - lastSentAt < MinInterval) return false;
            // For example, the same text 2.3 s after the last send shows a wait of ceil(5 - 2.3) =
            // 3 seconds.
            if (text == lastText && Time.unscaledTime - lastSentAt < SameTextInterval)
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.F("ข้อความเดิมส่งซ้ำได้ในอีก {0} วินาที", Mathf.CeilToInt(SameTextInterval - (Time.unscaledTime - lastSentAt))));
                return false;
            }

            // The timestamps change only once a chat manager exists, so a failed attempt does not
            // start a cooldown.
            if (RanChatManager.Instance == null) return false;
            lastSentAt = Time.unscaledTime;
            lastText = text;
            RanChatManager.Instance.Submit(text);
            return true;
        }
    }
}
