/*
 * Translates the client's Thai text into the active overlay language, with two separate paths: one
 * for strings written in the client and one for messages pushed by the server. T, F and Pick serve
 * client strings. T looks each Thai string up in a dictionary built on first use from the "uitext"
 * overlay asset, with the ExtraEn pairs laid over it when the language is "en". F formats that
 * lookup, and Pick simply chooses between two literals. Server runs pushed messages through three
 * tables built on first use from the "servermsg" overlay: an exact-key dictionary, a list of regex
 * templates whose captured values are translated one by one, and a list of substring fragments.
 * Both caches are set to null by handlers on World.RanLanguage.Changed and rebuild lazily on the
 * next call, so no setup call is needed before first use.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using World = RanUnityClient.World;

/// <summary>
/// Tr.T(thai) — the client's translator. The UI is authored in Thai, so
/// every user-visible Thai string passes through here; when the client
/// language is not Thai it is swapped for the overlay translation,
/// otherwise it is returned unchanged. Missing entries fall back to the
/// Thai text, so the translation is purely additive.
/// </summary>
public static class Tr {
    /// <summary>
    /// Lazily built client lookup, keyed by the exact Thai source string and holding the overlay
    /// translation. It stays null until the first non-Thai call to T, and goes back to null on
    /// every language change through Rebuild. That lets Map() tell "not built yet" apart from
    /// "built but empty", because an empty dictionary is still a non-null cache.
    /// </summary>
    static Dictionary<string, string> map;

    /// <summary>Whether the language-change handler that drops the
    /// translation table has been registered.</summary>
    static bool hooked;

    /// <summary>
    /// Whole-message server translations, keyed by Thai text with any doubled braces already
    /// collapsed. It holds overlay entries without placeholders, fixed ExtraEn sentences when the
    /// language is "en", and the hole-free CodeServerTemplates entries. EnsureServer tests only
    /// this field to decide whether all three server tables need rebuilding, so it must be built
    /// together with the two lists below.
    /// </summary>
    static Dictionary<string, string> exactServer;
    /// <summary>
    /// Regex templates for server messages that carry filled-in values. After EnsureServer and
    /// MergeExtraServer finish, the list is kept sorted by LiteralLength, longest first, so that
    /// Server tries the most specific pattern before looser ones that might also match.
    /// </summary>
    static List<Template> serverTemplates;
    /// <summary>
    /// Substring replacements used as a last resort when neither the exact table nor a template
    /// covers a server message. Only keys whose trimmed length is at least 4 characters get here.
    /// The list is kept sorted by key length, longest first, so a longer phrase is replaced before
    /// any shorter key contained inside it.
    /// </summary>
    static List<KeyValuePair<string, string>> serverFragments;
    /// <summary>
    /// Guards the one-time subscription of the handler that clears the three server tables. It is
    /// separate from hooked because the client and server caches are first built at different times
    /// and each registers its own handler.
    /// </summary>
    static bool serverHooked;

    /// <summary>
    /// Forwards World.RanLanguage.IsThai. The methods in this class read that same flag directly,
    /// so this property changes nothing about their behaviour.
    /// </summary>
    public static bool IsThai {
        get { return World.RanLanguage.IsThai; }
    }

    /// <summary>Translation for one Thai string, or the Thai string
    /// itself when the active language is Thai or the string has no
    /// translation.</summary>
    public static string T(string thai) {
        // Null and empty input come back as they are, null included. The Thai check runs before
        // Map(), so a session that stays in Thai never loads the uitext overlay through this
        // method.
        if (string.IsNullOrEmpty(thai) || World.RanLanguage.IsThai)
            return thai;
        // The first call here builds the dictionary and hooks the language-change handler. Later
        // calls reuse the cached table until the language changes.
        var m = Map();
        // An entry that exists but holds an empty string counts as missing, so the caller still
        // sees readable Thai and never a blank label. Map() already drops empty overlay values, so
        // this check guards against an empty value coming from anywhere else.
        if (m != null && m.TryGetValue(thai, out var en) && !string.IsNullOrEmpty(en))
            return en;
        // Reached when no table has the key, so untranslated UI keeps its Thai wording rather than
        // showing a key name.
        return thai;
    }

    /// <summary>Translates a Thai format template and fills it in. A
    /// translation that does not fit the arguments falls back to the Thai
    /// template, and a broken template is returned as it is.</summary>
    public static string F(string thaiTemplate, params object[] args) {
        // In Thai mode T returns the template unchanged. From here on, text and thaiTemplate can
        // therefore be the same string, which is why the fallback chain below may format the same
        // template twice.
        string text = T(thaiTemplate);
        // The invariant-culture attempt is made only for a translated language. A Thai session
        // skips straight to the current-culture format below.
        if (!World.RanLanguage.IsThai) {
            try {
                // Formats with the invariant culture, so {0:N0} for 1234567 gives "1,234,567" and
                // {1:0.#} for 12.34 gives "12.3", whatever the device culture. A translation that
                // names a hole the arguments lack throws FormatException here. Example: the text
                // "{0} of {2}" with two arguments throws, is caught, and control falls through to
                // the next step.
                return string.Format(EnCulture, text, args);
            } catch (System.FormatException) {
            }
        }
        // For Thai this is the only format step. For other languages it is reached only after the
        // invariant attempt threw, and it retries the same translated text with the current
        // culture.
        try {
            // Uses the current culture, so number grouping and decimal marks follow the device
            // settings. When the translated text itself is broken, this throws again for the same
            // reason and control moves to the Thai template.
            return string.Format(text, args);
        } catch (System.FormatException) {
            // Last formatted fallback. The Thai template is assumed to match the argument list its
            // caller built, so this normally succeeds when only the translation is wrong.
            try {
                // Formats the Thai source with the current culture. If the Thai template is broken
                // too, the exception is caught below.
                return string.Format(thaiTemplate, args);
            } catch (System.FormatException) {
                // Both templates failed, so the raw Thai template is shown with its braces
                // unfilled rather than letting the exception reach UI code.
                return thaiTemplate;
            }
        }
    }

    /// <summary>Picks the Thai or the English text by the active language.</summary>
    public static string Pick(string thai, string english) {
        // Unlike T, no lookup happens: the caller supplies both texts. Every non-Thai language,
        // not just "en", gets the English one, so this suits short labels that have no overlay
        // entry.
        if (!World.RanLanguage.IsThai)
            return english;
        // Thai session: the first argument is returned unchanged, even when it is null or empty.
        return thai;
    }

    /// <summary>Culture for formatting a translated string: the invariant
    /// Gregorian culture.</summary>
    static readonly System.Globalization.CultureInfo EnCulture =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Extra English entries merged over the overlay uitext
    /// table when the language is English; an empty value is skipped.</summary>
    static readonly string[] ExtraEn = new string[] {
        "\n\nกดรับทราบเพื่อปิดเกมทันที หรือเกมจะปิดเองเมื่อหมดเวลา - กรุณาปิดโปรแกรมดังกล่าวก่อนเข้าเกมใหม่\nเรื่องนี้ถูกส่งให้แอดมินตรวจสอบแล้ว หากคิดว่าระบบเข้าใจผิด กรุณาแจ้ง GM", "\n\nTap OK to close the game now, or it closes itself when time runs out - please close that program before playing again\nThis has been sent to the admins for review. If you think it's a mistake, please contact a GM",
        "\n\nตอนนี้มีจดหมายใหม่รออยู่ {0} ฉบับ", "\n\nYou have {0} new mail waiting",
        "\n<color=#ff8080>สถาบันของคุณชนะติดต่อกัน - รอบนี้สมัครไม่ได้ (กฎแชมป์ติดต่อ)</color>", "\n<color=#ff8080>Your School won consecutively - cannot join this round (champion rule)</color>",
        "   {0}  ฆ่า {1}  ตาย {2}", "   {0}  Kills {1}  Deaths {2}",
        "   ฆ่า {0}  ตาย {1}  {2}", "   Kills {0}  Deaths {1}  {2}",
        "  ({0:N0} พ้อย)", "  ({0:N0} P)",
        "  ({0} สกิล - เลื่อนดูได้)", "  ({0} skills - scroll to see all)",
        " (ผลจริงที่เลเวล {0}: {1:0.#}%)", " (actual at Lv.{0}: {1:0.#}%)",
        " (สะท้อนใส่มอนสเตอร์จริง {1:0.#}% ที่เลเวล {0})", " (actual reflect on monsters {1:0.#}% at Lv.{0})",
        " - กลับสู่หน้าเลือกตัวละคร", " - returning to character select",
        " - คืนค่าเรียนสกิล {0:N0}", " - skill cost refunded {0:N0}",
        " - ถอดของ {0} ชิ้นลงกระเป๋า", " - {0} items unequipped to Inventory",
        " · กลุ่ม {0}/{1}", " · Group {0}/{1}",
        " · คุณสมัครแล้ว", " · You're signed up",
        " · ตอนนี้ผ่าน", " · You're through",
        " · ตอนนี้ยังไม่ผ่าน", " · Not through yet",
        " · ผู้เล่น {0}/{1}/{2}", " · Players {0}/{1}/{2}",
        " และอีก {0} ชิ้น", " and {0} more",
        "\"{0}\" ที่ได้จะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมาย ฝากคลังกิลด์ไม่ได้ ขาย NPC ได้)", "\"{0}\" will be Bound (no trade, stall, consignment, mail or club storage; NPC sale OK)",
        "\"{0}\" ใส่ได้สองช่อง เลือกช่องที่ต้องการ", "\"{0}\" fits two slots. Choose one",
        "(กำลังเล่น)", "(In progress)",
        "(ถือบัตรสแตมป์ {0} ใบ - แตะบรรทัดนี้เพื่อสลับใบ)", "(Holding {0} Stamp Cards - tap this line to switch)",
        "(ถือบัตรสแตมป์ {0} ใบ - แตะเพื่อเลือกใบ)", "(Holding {0} Stamp Cards - tap to choose one)",
        "(ปาร์ตี้)", "(Party)",
        "(ปิดรอบแล้ว)", "(Round closed)",
        "(ว่าง)", "(Empty)",
        "(สุ่มเรทใหม่)", "(Re-roll)",
        "(แสดงเฉพาะรอบล่าสุด)", "(latest round only)",
        "(ไม่มี EventSystem)", "(no EventSystem)",
        "(ไม่มี UI)", "(no UI)",
        "<color=#FF6B5E>แตกหายถาวร {0}%</color>", "<color=#FF6B5E>breaks for good {0}%</color>",
        "<color=#FFB35C>รีเซ็ตเป็น +0 {0}%</color>", "<color=#FFB35C>reset to +0 {0}%</color>",
        "CP เต็มแล้ว", "CP is already full",
        "CP ไม่พอ", "Not enough CP",
        "Club War (กิลวอร์)", "Club War",
        "Club War (กิลวอร์) · จำนวนคน (ทุกรอบ)", "Club War · winners (every round)",
        "Club War ไม่นับพันธมิตร: ในพื้นที่นี้กิลพันธมิตรเป็นศัตรู ตีกันได้", "Club War ignores alliances: allied Clubs are enemies in this area and can attack each other",
        "Forbidden Tower F1 ล็อบบี้", "Forbidden Tower F1 Lobby",
        "Forbidden Tower F16 บาร์", "Forbidden Tower F16 Bar",
        "Forbidden Tower F21 บาร์", "Forbidden Tower F21 Bar",
        "Forbidden Tower F31 ลานประลอง", "Forbidden Tower F31 Arena",
        "Forbidden Tower ชั้นบนสุด", "Forbidden Tower Top Floor",
        "Forbidden Tower ชั้นใต้ดิน B1", "Forbidden Tower Basement B1",
        "Forbidden Tower ชั้นใต้ดิน B2", "Forbidden Tower Basement B2",
        "HP ไม่พอ", "Not enough HP",
        "MP ไม่พอ", "Not enough MP",
        "MVP สงคราม", "War MVP",
        "NPC รับซื้อตามราคาฐาน - ค่าตีบวกและออปชันไม่ถูกนับ", "NPCs pay the base price - upgrades and options don't count",
        "School War (ไฟฟ้า)", "School War",
        "School War (ไฟฟ้า) · จำนวนคน / รอบเวลา", "School War · winners / times",
        "Tyranny", "Tyranny",
        "[  ] ใช้พ้อยล็อค\nจ่ายพ้อยจริง {0:N0}", "[  ] Use Locked Points\nPay Points {0:N0}",
        "[X] ใช้พ้อยล็อค\n{0:N0} · ของผูกติดตัว", "[X] Use Locked Points\n{0:N0} · Bound",
        "[สุ่ม] {0}", "[Random] {0}",
        "x{0}  →  ขายให้ NPC", "x{0}  →  Sold to NPC",
        "x{0}  →  ทำลายทิ้ง", "x{0}  →  Destroyed",
        "x{0}  →  ประมาณ {1:N0} เงิน", "x{0}  →  about {1:N0} Gold",
        "{0}  -  ถอด \"{1}\" ออก", "{0}  -  Remove \"{1}\"",
        "{0} (กิลด์ของฉัน)", "{0} (my guild)",
        "{0} กำลังเสียบแผ่น {1}% - อีก {2} วิ", "{0} is inserting the CD {1}% - {2}s left",
        "{0} กำลังแลกเปลี่ยนกับผู้อื่นอยู่", "{0} is already trading with someone else",
        "{0} กำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง", "{0} is using the Club Locker - try again later",
        "{0} คน · เสา {1}", "{0} players · {1} pillars",
        "{0} ฉบับ", "{0} mails",
        "{0} ฉบับ (เลื่อนดู)", "{0} mails (scroll)",
        "{0} ชนะ!", "{0} wins!",
        "{0} ชม. {1} นาที", "{0} h {1} min",
        "{0} ชั่วโมง", "{0} hour(s)",
        "{0} ชิ้นแรกไม่ผูก ที่เหลือ {1} ชิ้นจะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้)", "First {0} not bound, remaining {1} will be Bound (no trade, stall, consignment or mail)",
        "{0} บล็อกคุณอยู่", "{0} has blocked you",
        "{0} พ้อย · {1}", "{0} Points · {1}",
        "{0} รอบ/วัน", "{0} rounds/day",
        "{0} รายการ · ขายหมดได้ {1} เงิน", "{0} items · if all sell: {1} gold",
        "{0} วัน", "{0} day(s)",
        "{0} วัน {1} ชม.", "{0} d {1} h",
        "{0} เสียชีวิตอยู่", "{0} is dead",
        "{0} ไม่ออนไลน์", "{0} is offline",
        "{0}/{1} เสียง", "{0}/{1} votes",
        "{0}:  ค่าตีธาตุ → 0", "{0}:  element upgrades → 0",
        "{0}น", "{0}m",
        "กด \"อัปเดต\" เพื่อไปอัปเดตที่ Play Store\nยังเล่นต่อได้ตามปกติถ้ากด \"ไว้ทีหลัง\"", "Tap \"Update\" to update in the Play Store.\nYou can keep playing if you tap \"Later\".",
        "กดค้างพูด", "Hold to talk",
        "กดปุ่มสวมแล้ว ระบบจะถามยืนยันตีบวกอีกครั้งพร้อมสถานะใหม่", "After you equip it, you'll be asked to confirm the upgrade again with the new status",
        "กดยกเลิก = ใช้ต่ำสุดต่อ ; คืนเองได้ทุกเมื่อที่ ตั้งค่า > จอภาพ > คืนค่าเดิม", "Cancel = keep Lowest ; restore any time in Settings > Display > Restore",
        "กดลบอีกครั้งเพื่อยืนยัน", "Press Delete again to confirm",
        "กดสกิลตอนไม่มีเป้า ให้หาเป้าแล้ววิ่งเข้าไปเอง (ปิด = ต้องเลือกเป้าก่อน)", "Using a skill with no target finds one and runs to it (off = select a target first)",
        "กดอนุญาตให้เกมใช้ไมค์ แล้วกดปุ่มไมค์อีกครั้ง", "Allow the game to use the microphone, then press the mic button again",
        "กรอบปาร์ตี้", "Party Frame",
        "กรอบเควส", "Quest Frame",
        "กรอบแชท", "Chat Box",
        "กระดาษห่อของ", "Wrapping Paper",
        "กระดาษห่อผูกติดตัว ใช้ห่อของไม่ได้", "Bound wrapping paper cannot be used to wrap items",
        "กระเป๋า  →  พื้น", "Inventory  →  Ground",
        "กระเป๋าไม่พอสำหรับของที่ต้องถอด - เคลียร์กระเป๋าก่อน", "Not enough Inventory space for unequipped gear - clear your Inventory first",
        "กรุณากรอกไอดี", "Please enter your ID",
        "กรุณาดาวน์โหลดตัวเกมเวอร์ชันใหม่แล้วติดตั้งทับ\nจากนั้นจึงเข้าเกมได้ตามปกติ", "Please download the new version and install it over the old one\nthen you can play as usual",
        "กรุณาเลือกตัวละครก่อน", "Please select a character first",
        "กรุณาเลือกเหตุผลก่อนส่งรายงาน", "Please choose a reason before sending the report",
        "กรุณาใส่จำนวนเงินเป็นตัวเลขที่มากกว่า 0", "Enter an amount greater than 0",
        "กรุณาใส่ชื่อผู้รับ", "Enter the recipient's name",
        "กรุณาใส่ชื่อสโมสร", "Please enter a Club name",
        "กลับค่าเดิม", "Restore",
        "กลับจุดเดิม", "Return to spot",
        "กลับไปแก้ราคา", "Back to edit prices",
        "กลับไปใช้กราฟิกเดิมไหม?", "Go back to your previous graphics?",
        "กล่อง Crazy Time", "Crazy Time Box",
        "กล่อง EXP Time 1 ชม.", "EXP Time Box 1 Hr",
        "กล่อง EXP Time 2 ชม.", "EXP Time Box 2 Hr",
        "กล่อง EXP Time 3 ชม.", "EXP Time Box 3 Hr",
        "กล่อง EXP Time 30 นาที", "EXP Time Box 30 Min",
        "กล่อง Lucky", "Lucky Box",
        "กล่อง Lucky ", "Lucky Box",
        "กล่อง power up", "Power Up Box",
        "กล่อง speed up", "Speed Up Box",
        "กล่องของขวัญปีกปีศาจ (หญิง) (30 วัน)", "Demon Wings Gift Box (F) (30 Days)",
        "กล่องชุด Anubis ชาย 15 วัน", "Anubis Outfit Box M 15 Days",
        "กล่องชุด Anubis หญิง 15 วัน", "Anubis Outfit Box F 15 Days",
        "กล่องชุดซาฟารี สำหรับสัตว์เลี้ยงหมาจิ้งจอก 30 วัน", "Safari Outfit Box (Fox) 30 Days",
        "กล่องชุดทหารวัง สำหรับสัตว์เลี้ยงหมาจิ้งจอก 30 วัน", "Royal Guard Outfit Box (Fox) 30 Days",
        "กล่องชุดทิงเคอเบล สำหรับสัตว์เลี้ยงนางฟ้า 30 วัน", "Tinker Bell Outfit Box (Fairy) 30 Days",
        "กล่องชุดทีมชาติ ALGERIA", "National Team Kit Box ALGERIA",
        "กล่องชุดทีมชาติ ARGENTINA", "National Team Kit Box ARGENTINA",
        "กล่องชุดทีมชาติ AUSTRALIA", "National Team Kit Box AUSTRALIA",
        "กล่องชุดทีมชาติ BRAZIL", "National Team Kit Box BRAZIL",
        "กล่องชุดทีมชาติ CAMEROON", "National Team Kit Box CAMEROON",
        "กล่องชุดทีมชาติ CHILE", "National Team Kit Box CHILE",
        "กล่องชุดทีมชาติ DENMARK", "National Team Kit Box DENMARK",
        "กล่องชุดทีมชาติ ENGLAND", "National Team Kit Box ENGLAND",
        "กล่องชุดทีมชาติ FRANCE", "National Team Kit Box FRANCE",
        "กล่องชุดทีมชาติ GERMANY", "National Team Kit Box GERMANY",
        "กล่องชุดทีมชาติ GHANA", "National Team Kit Box GHANA",
        "กล่องชุดทีมชาติ GREECE", "National Team Kit Box GREECE",
        "กล่องชุดทีมชาติ HONDURAS", "National Team Kit Box HONDURAS",
        "กล่องชุดทีมชาติ ITALY", "National Team Kit Box ITALY",
        "กล่องชุดทีมชาติ IVORYCOAST", "National Team Kit Box IVORYCOAST",
        "กล่องชุดทีมชาติ JAPAN", "National Team Kit Box JAPAN",
        "กล่องชุดทีมชาติ KOREA", "National Team Kit Box KOREA",
        "กล่องชุดทีมชาติ KOREADPR", "National Team Kit Box KOREADPR",
        "กล่องชุดทีมชาติ MAXICO", "National Team Kit Box MAXICO",
        "กล่องชุดทีมชาติ NETHERLANDS", "National Team Kit Box NETHERLANDS",
        "กล่องชุดทีมชาติ NEWZEALAND", "National Team Kit Box NEWZEALAND",
        "กล่องชุดทีมชาติ NIGERIA", "National Team Kit Box NIGERIA",
        "กล่องชุดทีมชาติ PARAGUAY", "National Team Kit Box PARAGUAY",
        "กล่องชุดทีมชาติ PORTUGAL", "National Team Kit Box PORTUGAL",
        "กล่องชุดทีมชาติ SERBIA", "National Team Kit Box SERBIA",
        "กล่องชุดทีมชาติ SLOVAKIA", "National Team Kit Box SLOVAKIA",
        "กล่องชุดทีมชาติ SLOVENIA", "National Team Kit Box SLOVENIA",
        "กล่องชุดทีมชาติ SOUTHAFRICA", "National Team Kit Box SOUTHAFRICA",
        "กล่องชุดทีมชาติ SPAIN", "National Team Kit Box SPAIN",
        "กล่องชุดทีมชาติ SWITZERLAND", "National Team Kit Box SWITZERLAND",
        "กล่องชุดทีมชาติ THAILAND", "National Team Kit Box THAILAND",
        "กล่องชุดทีมชาติ URUGUAY", "National Team Kit Box URUGUAY",
        "กล่องชุดทีมชาติ USA", "National Team Kit Box USA",
        "กล่องชุดนักขี่จรวด สำหรับสัตว์เลี้ยงนางฟ้า 30 วัน", "Rocket Rider Outfit Box (Fairy) 30 Days",
        "กล่องชุดนางฟ้า สำหรับสัตว์เลี้ยงนางฟ้า 30 วัน", "Angel Outfit Box (Fairy) 30 Days",
        "กล่องชุดนินจาขาวชาย (30 วัน)", "White Ninja Outfit Box M (30 Days)",
        "กล่องชุดนินจาขาวหญิง (30 วัน)", "White Ninja Outfit Box F (30 Days)",
        "กล่องชุดบรู๊ซลี (สำหรับสุนัข) 30 วัน", "Bruce Lee Outfit Box (Dog) 30 Days",
        "กล่องชุดป๊อปอาย สำหรับสัตว์เลี้ยงลิง 30 วัน", "Popeye Outfit Box (Monkey) 30 Days",
        "กล่องชุดพนักงาน สำหรับสัตว์เลี้ยงนางฟ้า 30 วัน", "Staff Outfit Box (Fairy) 30 Days",
        "กล่องชุดพยาบาล สำหรับสัตว์เลี้ยงหมาจิ้งจอก 30 วัน", "Nurse Outfit Box (Fox) 30 Days",
        "กล่องชุดลายพราง (สำหรับสุนัข) 30 วัน", "Camo Outfit Box (Dog) 30 Days",
        "กล่องชุดหงอคง สำหรับสัตว์เลี้ยงลิง 30 วัน", "Wukong Outfit Box (Monkey) 30 Days",
        "กล่องชุดฮาวาย สำหรับสัตว์เลี้ยงลิง 30 วัน", "Hawaiian Outfit Box (Monkey) 30 Days",
        "กล่องชุดเจ้าบ่าว (ชาย) (30 วัน)", "Groom Outfit Box (M) (30 Days)",
        "กล่องชุดเจ้าสาว (หญิง) (30 วัน)", "Bride Outfit Box (F) (30 Days)",
        "กล่องชุดเชฟ สำหรับสัตว์เลี้ยงหมาจิ้งจอก 30 วัน", "Chef Outfit Box (Fox) 30 Days",
        "กล่องชุดแต่งกายคริสมาสต์ (หญิง) (30 วัน)", "Christmas Outfit Box (F) (30 Days)",
        "กล่องชุดแต่งกายพเนจร (ชาย) (30 วัน)", "Wanderer Outfit Box (M) (30 Days)",
        "กล่องบัพ", "Buff Box",
        "กล่องบัพ: {0} Lv{1} ลงให้ {2} คน", "Buff Box: {0} Lv{1} applied to {2} player(s)",
        "กล่องบัพ: ตายอยู่ใช้ไม่ได้", "Buff Box: cannot be used while dead",
        "กล่องบัพ: ลงบัพไม่ได้ กล่องยังอยู่", "Buff Box: the buff could not be applied - the box was not used",
        "กล่องบัพ: เลือกบัพจากรายการเท่านั้น", "Buff Box: pick a buff from the list",
        "กล่องบัพ: ใช้ไม่ได้ (รหัส {0})", "Buff Box: cannot be used (code {0})",
        "กล่องพลอยแดงระดับสูง", "High-Grade Ruby Box",
        "กล่องมงกุฏบาบิลอน 30 วัน", "Babylon Crown Box 30 Days",
        "กล่องสุ่มจากไอเทมมอลล์ \"{0}\" - กดใช้เพื่อสุ่มรับไอเทม", "Random box \"{0}\" from the Item Mall - use it to roll for an item",
        "กล่องสุ่มชุดแฟชั่น", "Costume Random Box",
        "กล่องสุ่มปีกช้อกโกแลต", "Chocolate Wings Random Box",
        "กล่องสุ่มพาหนะ", "Vehicle Random Box",
        "กล่องหมวกเขาซาตาน(30 วัน)", "Satan Horn Hat Box (30 Days)",
        "กล่องหินประหลาด 100 ชิ้น", "Strange Stone Box x100",
        "กล่องเครื่องแบบนักสู้ (30 วัน)", "Fighter Uniform Box (30 Days)",
        "กล่องเครื่องแบบนักเรียนชาย (30 วัน)", "Schoolboy Uniform Box (30 Days)",
        "กล่องเครื่องแบบนักเรียนหญิง (30 วัน)", "Schoolgirl Uniform Box (30 Days)",
        "กล่องเครื่องแบบสาวเสิร์ฟ (30 วัน)", "Waitress Uniform Box (30 Days)",
        "กล่องเสื้อคลุมนักมวย สำหรับสัตว์เลี้ยงลิง 30 วัน", "Boxer Robe Box (Monkey) 30 Days",
        "กล่องเสื้อเกราะ I สำหรับสัตว์เลี้ยงเสือดำ 30 วัน", "Armor I Box (Panther) 30 Days",
        "กล่องเสื้อเกราะ II สำหรับสัตว์เลี้ยงเสือดำ 30 วัน", "Armor II Box (Panther) 30 Days",
        "กล่องเสื้อเกราะ III สำหรับสัตว์เลี้ยงเสือดำ 30 วัน", "Armor III Box (Panther) 30 Days",
        "กล่องเสื้อเกราะ IV สำหรับสัตว์เลี้ยงเสือดำ 30 วัน", "Armor IV Box (Panther) 30 Days",
        "การขายของมีค่าให้ NPC", "selling valuables to NPCs",
        "การดูแลของโรงเรียน", "Consideration of School",
        "การตีบวกที่ไม่มีความเสี่ยง (+0 ถึง +3)", "risk-free upgrades (+0 to +3)",
        "การทดลองของชมรมวิทยาศาสตร์ 1", "Experiment of Science Dept. I",
        "การทดลองของชมรมวิทยาศาสตร์ 2", "Experiment of Science Dept. II",
        "การทิ้งของธรรมดา", "dropping normal items",
        "การปรับเรทที่ไม่มีโอกาสแตก", "re-rolls with no break chance",
        "การลบบัญชีเป็นการถาวร ตัวละคร ไอเทม และพอยต์ทั้งหมดจะหายไป และล็อกอินไม่ได้อีก\nกดยืนยันเพื่อไปหน้าลบบัญชี (ต้องใส่รหัสผ่านอีกครั้ง)", "Deleting your account is permanent. All characters, items and Points will be lost and you can never log in again\nTap Confirm to go to the delete page (you must enter your password again)",
        "การเก็บผลปรับเรท", "keeping re-roll results",
        "การแกะของขวัญ", "unwrapping gifts",
        "การแชร์ไอเทมนี้หมดอายุแล้ว (เกิน 2 ชั่วโมง)", "This item share has expired (over 2 hours)",
        "การ์ดปรับเรท", "Remodel Card",
        "กำลังดาวน์โหลด ({0}/{1})", "Downloading ({0}/{1})",
        "กำลังตรวจสอบกับเซิร์ฟเวอร์ รอสักครู่", "Checking with the server, please wait",
        "กำลังตรวจสอบข้อมูลอัปเดต...", "Checking for updates...",
        "กำลังตรวจสอบเวอร์ชัน...", "Checking version...",
        "กำลังตรวจสอบไอดีและรหัสผ่าน...", "Checking ID and password...",
        "กำลังผลิตอยู่ รอผลสักครู่", "Crafting in progress, please wait",
        "กำลังพากลับชาแนลเดิม...", "Taking you back to your channel...",
        "กำลังพากลับเซิร์ฟของคุณ...", "Taking you back to your server...",
        "กำลังพูด", "Speaking",
        "กำลังพูด: {0}", "Speaking: {0}",
        "กำลังพูดเข้าห้อง{0}", "Talking to {0}",
        "กำลังรบ · เหลือ {0}", "Fighting · {0} left",
        "กำลังรอเซิร์ฟตอบ... รอสักครู่แล้วกดใหม่", "Waiting for the server... wait a moment and tap again",
        "กำลังรอเซิร์ฟเวอร์...", "Waiting for server...",
        "กำลังรับรอง {0}% - อีก {1} วิ (ห้ามขยับ)", "Certifying {0}% - {1}s left (don't move)",
        "กำลังลบ {0}...", "Deleting {0}...",
        "กำลังลองเชื่อมต่อระบบเสียงใหม่...", "Reconnecting voice chat...",
        "กำลังสร้างตัวละคร...", "Creating character...",
        "กำลังสวม {0}...", "Equipping {0}...",
        "กำลังสุ่ม...", "Rolling...",
        "กำลังส่งคำขอสมัครสมาชิก '{0}'...", "Sending registration for '{0}'...",
        "กำลังเข้าสู่ {0}...", "Entering {0}...",
        "กำลังเข้าสู่ระบบ...", "Logging in...",
        "กำลังเข้าสู่ไฟฟ้าข้ามเซิร์ฟ...", "Entering the Cross-Server War...",
        "กำลังเข้าเกม...", "Entering game...",
        "กำลังเชื่อมต่อระบบเสียง...", "Connecting voice chat...",
        "กำลังเชื่อมต่อเซิร์ฟเวอร์เกม...", "Connecting to the game server...",
        "กำลังเชื่อมต่อเซิร์ฟเวอร์เพื่อสมัครสมาชิก...", "Connecting to the server to register...",
        "กำลังเดินเควสอยู่ - หยุดเดินเควสก่อน แล้วกดไปร้านยาใหม่", "Quest auto-walk is running - stop it first, then tap Go to Potion Shop again",
        "กำลังเดินไปร้านยา... (แตะจอ/เดินเอง = ยกเลิก)", "Walking to the potion shop... (tap screen/move = cancel)",
        "กำลังเปลี่ยนฉายา...", "Changing title...",
        "กำลังเปิดร้านอยู่ คืนไอเทมไม่ได้", "Your stall is open - can't return items now",
        "กำลังเปิดหน้าชำระเงินของ App Store...", "Opening App Store payment...",
        "กำลังแข่ง", "In the match",
        "กำลังแข่ง - ปิดรับสมัคร", "Match running - sign-up closed",
        "กำลังแข่ง · {0} · เหลือ {1} คน", "Match running · {0} · {1} left",
        "กำลังแลกเปลี่ยนอยู่ คืนไอเทมไม่ได้", "You're trading - can't return items now",
        "กำลังโหลด...", "Loading...",
        "กำลังโหลดฉายา...", "Loading titles...",
        "กำลังโหลดตัวละคร...", "Loading characters...",
        "กำลังโหลดผลล่าสุด...", "Loading latest results...",
        "กำลังโหลดรายชื่อตัวละครใหม่...", "Reloading the character list...",
        "กำลังโหลดอันดับ...", "Loading rankings...",
        "กำลังโหลดแพ็กเกจจาก App Store...", "Loading App Store packages...",
        "กิจกรรมบริการของโรงเรียน 1", "School Voluntary Work I",
        "กิจกรรมบริการของโรงเรียน 2", "School Voluntary Work II",
        "กิจกรรมบริการของโรงเรียน 3", "School Voluntary Work III",
        "กิจกรรมบริการของโรงเรียน 4", "School Voluntary Work IV",
        "กิล", "Guild",
        "กิลด์", "Guild",
        "กิลด์วอร์", "Guild War",
        "กิลด์อันดับ {0}", "Guild rank {0}",
        "กิลรวม", "Clubs",
        "กู้คืน EXP ที่เสียไปจากการตาย\n\n<color=#6BCC6B>EXP ที่ได้คืน</color> : {0:N0}\n<color=#FFD75C>ค่าใช้จ่าย</color> : {1:N0}", "Recover EXP lost on death\n\n<color=#6BCC6B>EXP Recovered</color> : {0:N0}\n<color=#FFD75C>Cost</color> : {1:N0}",
        "ขยายเป้ด้วย \"บัตรขยายช่องเก็บของ\" - ซื้อจากไอเทมมอลล์แล้วกดใช้ในเป้", "Expand your Inventory with an \"Inventory Expansion Card\" - buy it in the Item Mall and use it from your Inventory",
        "ขวดแรกเหลือ {0} ชม. {1} นาที", "First bottle: {0} h {1} min left",
        "ขวดแรกเหลือ {0} วัน {1} ชม.", "First bottle: {0} d {1} h left",
        "ของตัวเองเท่านั้น", "Only Mine",
        "ของตัวเองเท่านั้น = เห็นเฉพาะเลขที่เราตีและเลขที่โดนตัวเรา | ปิด = ไม่มีเลขดาเมจเลย - ลดกระตุกตอนคนเยอะ", "Only Mine = only numbers for your own hits and hits on you | Off = no damage numbers at all - less lag in crowds",
        "ของที่ตกพื้น คนอื่นเก็บไปได้ และหายเองเมื่อเวลาผ่านไป", "Others can pick up dropped items, and they vanish after a while",
        "ของที่ผลิต", "Crafted item",
        "ของที่ห่ออยู่: {0} - กด \"แกะห่อ\" เพื่อนำออกมาใช้", "Wrapped item: {0} - tap \"Unwrap\" to take it out",
        "ของที่ห่อไว้จะกลับเป็นไอเทมปกติ", "The wrapped item turns back into a normal item",
        "ของที่อาชีพใหม่ใส่ไม่ได้จะถูกถอดลงกระเป๋า", "Gear the new class can't wear goes to your Inventory",
        "ของแฟชั่นใส่ในแท็บแฟชั่นเท่านั้น - ย้ายไปช่องแฟชั่นแล้ว", "Costumes go in the Costume tab only - moved to the Costume slot",
        "ของในกล่อง - สุ่มได้ 1 จาก {0} รายการ", "Box contents - 1 random pick from {0} items",
        "ของในกล่อง - สุ่มได้ {0} ครั้ง จาก {1} รายการ", "Box contents - {0} random picks from {1} items",
        "ของในกล่อง - เปิดแล้วได้ทั้งหมด {0} รายการ", "Box contents - opening gives all {0} items",
        "ของในกล่อง - เลือกรับได้ 1 จาก {0} รายการ", "Box contents - choose 1 of {0} items",
        "ของในกล่อง: กำลังโหลดรายการ...", "Box contents: loading...",
        "ขอบคุณที่ร่วมแข่ง - รางวัลส่งทางจดหมาย", "Thanks for playing - rewards come by mail",
        "ขอฮีล / ขอบัพหน่อย", "Need heal / buffs please",
        "ขั้นสุดท้ายที่ไปถึง", "Last step reached",
        "ขาย {0} รายการ", "Sell {0} items",
        "ขายทั้งหมด", "Sell All",
        "ขายผง", "Sell Powders",
        "ขายพลาดยังซื้อคืนได้ที่แท็บซื้อคืนของร้าน ถ้ายังอยู่ในรายการ", "Sold by mistake? Buy it back in the Shop's Buy Back tab while it's still listed",
        "ขายหลายชิ้น", "Sell Multiple",
        "ขายอาวุธ", "Sell Weapons",
        "ขายแล้วได้เงินตามราคาที่ตั้ง เรียกของคืนไม่ได้ · ราคาด้านล่างคือราคาต่อชิ้น", "Items sell at the price you set and can't be taken back · prices below are per item",
        "ขายไพ่", "Sell Cards",
        "ขายไอเทมมีค่า", "Sell Valuable Item",
        "ข้อความด่วนช่อง {0} ยังว่าง - ตั้งได้ที่ปุ่มแชทด่วน", "Quick chat slot {0} is empty - set it with the Quick Chat button",
        "ข้อความที่ใช้บ่อย - กด Alt + เลข หรือปุ่มแชทด่วน ส่งทันทีในช่องแชทที่เลือกอยู่", "Frequent messages - press Alt + number or the Quick Chat button to send instantly in the current chat channel",
        "ข้อความที่ใช้บ่อย - กดปุ่มแชทด่วน แล้วแตะข้อความ ส่งทันที", "Frequent messages - press Quick Chat, then tap a message to send it instantly",
        "ข้อความเดิมส่งซ้ำได้ในอีก {0} วินาที", "You can resend the same message in {0}s",
        "ข้อความแชท", "Chat Message",
        "ข้อตกลงการใช้งาน", "Terms of Service",
        "ข้อมูลการคืนเปลี่ยนไป กรุณากดคืนไอเทมใหม่อีกครั้ง", "The return details have changed - please tap Return item again",
        "คนนี้ไม่ได้อยู่ในกิลแล้ว", "This member is no longer in the guild",
        "คนในห้องเสียง (แตะปุ่มขวาเพื่อปิดเสียงคนนั้น)", "People in voice (tap the right button to mute someone)",
        "ครบ {0} เสียงเปลี่ยนเป็นหัวกิลทันที หัวกิลเดิมจะเป็นสมาชิกธรรมดา", "At {0} votes they become Club Master at once; the old master becomes a normal member",
        "ครอง", "Held",
        "ครั้งที่ {0} · เลข {1}", "Spin {0} · Number {1}",
        "คลังช่องที่ {0} ยังไม่เปิด - ต้องเลื่อนระดับสโมสรก่อน", "Locker tab {0} is locked - raise the Club rank first",
        "คลับ {0} ({1})", "Club {0} ({1})",
        "คลั่ง", "Mad",
        "คลิกขวา = ล็อกศัตรูที่ใกล้สุด ออกสกิลที่เลือก แล้วตีต่อเนื่อง (ปิด = ออกสกิลใส่เป้าที่เลือกไว้ครั้งเดียว)", "Right-click = lock the nearest enemy, use the selected skill, keep attacking (off = cast once on the current target)",
        "ความรวย", "Richest",
        "ความแรง % (ของสวม)", "Attack % (gear)",
        "คะแนนเท่ากัน ต้องแซงอีกนิด", "Tied score - pass them by a little more",
        "คัมภีร์กันกระสุน 30 วัน", "Bulletproof Scroll 30 Days",
        "คัมภีร์ขุดแร่", "Mining Scroll",
        "คัมภีร์พลังแกร่ง 30 วัน", "Strength Scroll 30 Days",
        "คัมภีร์พักใจ 30 วัน", "Rest Scroll 30 Days",
        "คัมภีร์ฟื้นสภาพ 30 วัน", "Recovery Scroll 30 Days",
        "คัมภีร์ร่ำรวย 30 วัน", "Wealth Scroll 30 Days",
        "คัมภีร์สถิตนิรันดร", "Eternal Bond Scroll",
        "คัมภีร์อิ่มเสมอ", "Always Full Scroll",
        "คัมภีร์เรียกน้ำยา", "Elixir Summon Scroll",
        "คัมภีร์เรียกน้ำยา 30 วัน", "Elixir Summon Scroll 30 Days",
        "คำสาป", "Curse",
        "คำหยาบ/ด่าทอ", "Abusive language",
        "คำหยาบในแชท", "Profanity in chat",
        "คืนค่ากราฟิกเดิมแล้ว", "Previous graphics restored",
        "คืนค่าปุ่มลัดทั้งหมดกลับเป็นค่าเริ่มต้นแล้ว", "All shortcuts have been reset to default",
        "คืนค่าเดิม", "Restore",
        "คืนค่าเดิมได้ทุกเมื่อที่ ตั้งค่า > จอภาพ > คืนค่าเดิม (สงครามจบระบบจะถามให้)", "Restore any time in Settings > Display > Restore (you'll be asked when the war ends)",
        "คืนเข้ากระเป๋า: {0} (ชนิดเดียวกับที่จ่ายตอนซื้อ)", "Refunded as: {0} (the same type you paid with)",
        "คืนได้", "Refundable",
        "คืนไอเทม", "Return item",
        "คืนไอเทมแล้ว", "Item returned",
        "คืนไอเทมไม่ได้", "Can't return item",
        "คุณกำลังแข่งอยู่", "You are in the match",
        "คุณตกรอบแล้ว - รางวัลส่งทางจดหมายตอนจบ", "You've been eliminated - rewards come by mail at the end",
        "คุณติดคูลดาวน์ (เพิ่งล้มไป) · เจออีกครั้งใน {0}", "You're on cooldown (just beat it) · back in {0}",
        "คุณยังไม่ได้สมัคร", "You haven't signed up",
        "คุณยังไม่ได้โหวต", "You haven't voted yet",
        "คุณสมัครแล้ว - อยู่ช่องนี้และออนไลน์ไว้ตอนเริ่ม", "You're signed up - stay on this channel and online at the start",
        "คุณอยู่นอกวง! เลือดลด {0}% ทุกวินาที", "You are outside the zone! -{0}% HP per second",
        "คุณไม่ได้อยู่ในกิล", "You are not in a guild",
        "คุณไม่ได้อยู่ในกิลนี้", "You are not in this guild",
        "คูลดาวน์ของคุณครบแล้ว · เข้าแมพใหม่จะเจอ", "Your cooldown is over · re-enter the map to find it",
        "ค่าตีต้านทานธาตุทั้ง 5 ของอาวุธชิ้นนี้จะถูกล้างเป็น 0 ถาวร", "All 5 element resist upgrades on this weapon will be reset to 0 for good",
        "ค่าปรับ <color=#FFD75C>{0:N0}</color> (มี {1:N0})  ·  ใช้การ์ดปรับเรท 1 ใบ (มี {2})", "Fee <color=#FFD75C>{0:N0}</color> (have {1:N0})  ·  Uses 1 Remodel Card (have {2})",
        "ค่าเริ่มต้น", "Default",
        "ค้นหาชื่อไอเทม", "Search item name",
        "ฆ่า +3 · ช่วยฆ่า +1 · ตาย -1 · ฆ่าคนที่ฆ่าต่อเนื่อง 3 ขึ้นไปได้แต้มมากกว่า", "Kill +3 · Assist +1 · Death -1 · killing a player on a 3+ kill streak is worth more",
        "ฆ่า / ตาย", "Kills / Deaths",
        "ฆ่า {0} · ตาย {1} · ช่วย {2}", "K {0} · D {1} · A {2}",
        "ฆ่าติดกัน {0} คน", "{0} kills in a row",
        "ฆ่าล่าสุด", "Recent Kills",
        "จดหมายระบบส่งคืนไม่ได้", "System mail cannot be returned",
        "จบการแข่งขัน - รางวัลส่งทางจดหมาย", "Event over - rewards come by mail",
        "จบการแข่งขันแล้ว - รางวัลส่งทางจดหมาย", "The event is over - rewards come by mail",
        "จบรอบชิง อันดับ {0}/{1} คะแนน {2}", "Final over - rank {0}/{1}, score {2}",
        "จบแล้ว", "Ended",
        "จองสกิล {0} แล้ว - ออกต่อทันทีที่ท่าปัจจุบันจบ", "{0} queued - casts as soon as the current move ends",
        "จอมล่าบอส", "Boss Hunter",
        "จอยเดิน", "Joystick",
        "จะถูกสุ่มใหม่: {0}", "Will re-roll: {0}",
        "จัดที่ช่อง {0}", "Held on channel {0}",
        "จันทร์", "Monday",
        "จำนวน {0} ชิ้น", "Qty {0}",
        "จำนวนช่องที่ล็อกไม่ตรงกับบัตรล็อก - ยังไม่ได้หักเงินหรือการ์ด", "Locked slot count doesn't match the lock card - no money or card was taken",
        "จุดที่เล็งไกลเกินระยะสกิล", "The aimed spot is beyond the skill's range",
        "จุดที่เล็งไม่ใช่พื้นที่ยืนได้", "The aimed spot isn't standable ground",
        "ฉายาของฉัน", "My titles",
        "ฉายาถูกระงับโดย GM", "Your titles are suspended by a GM",
        "ฉายาที่ฉันมี", "Titles I own",
        "ฉายาพิเศษ", "Special title",
        "ชวนเป็นพันธมิตร", "Invite to Alliance",
        "ชา", "Numb",
        "ชาแนล {0} ปิดปรับปรุงอยู่", "Channel {0} is under maintenance",
        "ชาแนล {0} ปิดปรับปรุงอยู่ กรุณาเลือกชาแนลอื่น", "Channel {0} is under maintenance, please choose another channel",
        "ชำระเงินแล้ว กำลังเติมพอยต์...", "Payment done, adding Points...",
        "ชำระเงินแล้ว แต่ยังติดต่อระบบเติมพอยต์ไม่ได้ ระบบจะลองใหม่อัตโนมัติ พอยต์ไม่หาย", "Payment done, but the Points system can't be reached yet. It will retry automatically - your Points are safe",
        "ชินจูกุ vs ฮาราจูกุ · ตีเสา 3 บ้าน ฝั่งละเซิร์ฟ (เซิร์ฟเดียวกันทุกสถาบันเป็นพวกเดียวกัน) · Lv.200+ · รอบละ 45 นาที · เปิดสมัคร 15 นาทีก่อนเริ่ม", "Shinjuku vs Harajuku · 3-pillar war, one side per server (every school on a server fights together) · Lv.200+ · 45 min per round · sign-up opens 15 min before start",
        "ชิ้นนี้{0}", "This item: {0}",
        "ชิ้นละ {0}", "{0} each",
        "ชื่อต้องยาว 4-16 ตัวอักษร", "Name must be 4-16 characters",
        "ชื่อต้องยาว 4-{0} ตัว ห้ามเว้นวรรค", "Name must be 4-{0} characters, no spaces",
        "ชื่อนี้มีผู้ใช้แล้ว", "This name is already taken",
        "ชื่อนี้ใช้ไม่ได้ - ใช้ได้เฉพาะตัวอักษรไทย อังกฤษ และตัวเลขเท่านั้น", "This name can't be used - only Thai letters, English letters and numbers",
        "ชื่อนี้ใช้ไม่ได้ ลองชื่ออื่น", "This name can't be used, try another",
        "ชื่อปัจจุบัน: {0}\nชื่อใหม่ อย่างน้อย 4 ตัวอักษร ห้ามมีช่องว่าง", "Current name: {0}\nNew name: at least 4 characters, no spaces",
        "ชุด A", "Set A",
        "ชุด B", "Set B",
        "ชุดกังฟู (ชาย) (30 วัน)", "Kung Fu Outfit (M) (30 Days)",
        "ชุดกังฟูหญิง (หญิง) (30 วัน)", "Kung Fu Outfit (F) (30 Days)",
        "ชุดคาวบอย (ชาย) (30 วัน)", "Cowboy Outfit (M) (30 Days)",
        "ชุดคาวบอย (หญิง) (30 วัน)", "Cowboy Outfit (F) (30 Days)",
        "ชุดซานตาคลอส (ชาย) (30 วัน)", "Santa Claus Outfit (M) (30 Days)",
        "ชุดตรุษจีนชาย (30 วัน)", "Chinese New Year Outfit M (30 Days)",
        "ชุดตรุษจีนหญิง (30 วัน)", "Chinese New Year Outfit F (30 Days)",
        "ชุดทุมไรเดอร์ (หญิง) (30 วัน)", "Tomb Raider Outfit (F) (30 Days)",
        "ชุดนกฮูกหนุ่ม (30 วัน)", "Young Owl Outfit (30 Days)",
        "ชุดนกฮูกแบทแมน (30 วัน)", "Batman Owl Outfit (30 Days)",
        "ชุดนกฮูกไทเก็ก (30 วัน)", "Tai Chi Owl Outfit (30 Days)",
        "ชุดนกแก้วพยาบาล (30 วัน)", "Nurse Parrot Outfit (30 Days)",
        "ชุดนกแก้วฮันบก (30 วัน)", "Hanbok Parrot Outfit (30 Days)",
        "ชุดนักธุรกิจสีดำ (ชาย) (30 วัน)", "Black Business Suit (M) (30 Days)",
        "ชุดนักสืบ (ใช้ได้ทุกคน) (30 วัน)", "Detective Outfit (All) (30 Days)",
        "ชุดนักแข่งรถ (ชาย) (30 วัน)", "Racer Outfit (M) (30 Days)",
        "ชุดนางพญาสนามแข่งรถ (หญิง) (30 วัน)", "Race Queen Outfit (F) (30 Days)",
        "ชุดนางพญาสนามแข่งรถ แบบที่ 2 (หญิง) (30 วัน)", "Race Queen Outfit II (F) (30 Days)",
        "ชุดนางพยาบาล (หญิง) (30 วัน)", "Nurse Outfit (F) (30 Days)",
        "ชุดนินจา (ชาย) (30 วัน)", "Ninja Outfit (M) (30 Days)",
        "ชุดนินจา (หญิง) (30 วัน)", "Ninja Outfit (F) (30 Days)",
        "ชุดบาสเก็ตบอลชาย สีน้ำเงิน (30 วัน)", "Basketball Outfit M Blue (30 Days)",
        "ชุดบาสเก็ตบอลชาย สีเขียว (30 วัน)", "Basketball Outfit M Green (30 Days)",
        "ชุดบาสเก็ตบอลชาย สีเขียวอ่อน (30 วัน)", "Basketball Outfit M Light Green (30 Days)",
        "ชุดบาสเก็ตบอลชาย สีเหลือง (30 วัน)", "Basketball Outfit M Yellow (30 Days)",
        "ชุดประจำชาติต่างๆ", "National Team Kits",
        "ชุดพนักงานต้อนรับสายการบิน (หญิง) (30 วัน)", "Flight Attendant Outfit (F) (30 Days)",
        "ชุดยูโด (สายหมัด) (30 วัน)", "Judo Outfit (Brawler) (30 Days)",
        "ชุดรอยสักชาย (30 วัน)", "Tattoo Outfit M (30 Days)",
        "ชุดรอยสักหญิง (30 วัน)", "Tattoo Outfit F (30 Days)",
        "ชุดรับลมหนาวชาย (30 วัน)", "Winter Outfit M (30 Days)",
        "ชุดรับลมหนาวหญิง (30 วัน)", "Winter Outfit F (30 Days)",
        "ชุดลายพราง (ชาย) (30 วัน)", "Camo Outfit (M) (30 Days)",
        "ชุดลายเสือดาว (ชาย) (30 วัน)", "Leopard Outfit (M) (30 Days)",
        "ชุดวอร์มชาย สีน้ำเงิน (30 วัน)", "Tracksuit M Blue (30 Days)",
        "ชุดวอร์มชาย สีเขียว (30 วัน)", "Tracksuit M Green (30 Days)",
        "ชุดวอร์มชาย สีเขียวอ่อน (30 วัน)", "Tracksuit M Light Green (30 Days)",
        "ชุดวอร์มชาย สีเหลือง (30 วัน)", "Tracksuit M Yellow (30 Days)",
        "ชุดวอร์มหญิง สีน้ำเงิน (30 วัน)", "Tracksuit F Blue (30 Days)",
        "ชุดวอร์มหญิง สีเขียว (30 วัน)", "Tracksuit F Green (30 Days)",
        "ชุดวอร์มหญิง สีเขียวอ่อน (30 วัน)", "Tracksuit F Light Green (30 Days)",
        "ชุดวอร์มหญิง สีเหลือง (30 วัน)", "Tracksuit F Yellow (30 Days)",
        "ชุดวิญญาณ", "Spirit Set",
        "ชุดสาว B-Girl 30 วัน", "B-Girl Outfit 30 Days",
        "ชุดสาวล้ำยุค (30วัน)", "Futuristic Girl Outfit (30 Days)",
        "ชุดสาวฮิปฮอป (หญิง) (30 วัน)", "Hip-Hop Girl Outfit (F) (30 Days)",
        "ชุดหนุ่ม B-Boy 30 วัน", "B-Boy Outfit 30 Days",
        "ชุดหนุ่มล้ำยุค (30วัน)", "Futuristic Guy Outfit (30 Days)",
        "ชุดหนุ่มฮิปฮอป (30 วัน)", "Hip-Hop Guy Outfit (30 Days)",
        "ชุดหมีดำน้ำ (30 วัน)", "Diver Bear Outfit (30 Days)",
        "ชุดหมีนักบิน (30 วัน)", "Pilot Bear Outfit (30 Days)",
        "ชุดหมีพูห์ (30 วัน)", "Pooh Bear Outfit (30 Days)",
        "ชุดหมีหน่วยสวาท (30 วัน)", "SWAT Bear Outfit (30 Days)",
        "ชุดหมีอัศวิน (30 วัน)", "Knight Bear Outfit (30 Days)",
        "ชุดอาซูร่า (สายหมัด) (30 วัน)", "Asura Outfit (Brawler) (30 Days)",
        "ชุดฮิปฮอป (ชาย) (30 วัน)", "Hip-Hop Outfit (M) (30 Days)",
        "ชุดฮิปฮอป (หญิง) (30 วัน)", "Hip-Hop Outfit (F) (30 Days)",
        "ชุดเคนโด้ (นักดาบ) (30 วัน)", "Kendo Outfit (Swordsman) (30 Days)",
        "ชุดเจ้าหญิงนกแก้ว (30 วัน)", "Princess Parrot Outfit (30 Days)",
        "ชุดเชียร์ลีดเดอร์หญิง สีน้ำเงิน (30 วัน)", "Cheerleader Outfit F Blue (30 Days)",
        "ชุดเชียร์ลีดเดอร์หญิง สีเขียว (30 วัน)", "Cheerleader Outfit F Green (30 Days)",
        "ชุดเชียร์ลีดเดอร์หญิง สีเขียวอ่อน (30 วัน)", "Cheerleader Outfit F Light Green (30 Days)",
        "ชุดเชียร์ลีดเดอร์หญิง สีเหลือง (30 วัน)", "Cheerleader Outfit F Yellow (30 Days)",
        "ชุดเทพบุตรสีฟ้า (ชาย) (30 วัน)", "Blue Prince Outfit (M) (30 Days)",
        "ชุดเทพแห่งไฟ 30 วัน", "God of Fire Outfit 30 Days",
        "ชุดแก๊งซ่า (สำหรับผู้ชาย) 30 วัน", "Wild Gang Outfit (Male) 30 Days",
        "ชุดแก๊งซ่า (สำหรับผู้หญิง) 30 วัน", "Wild Gang Outfit (Female) 30 Days",
        "ชุดแต่งกาย สาวคิขุ (30วัน)", "Outfit: Kawaii Girl (30 Days)",
        "ชุดแต่งกาย สาวซ่า (30วัน)", "Outfit: Sassy Girl (30 Days)",
        "ชุดแต่งกาย สาวพักร้อน (30วัน)", "Outfit: Vacation Girl (30 Days)",
        "ชุดแต่งกาย สาวร็อค (30วัน)", "Outfit: Rocker Girl (30 Days)",
        "ชุดแต่งกาย สาวลุยป่า (30วัน)", "Outfit: Jungle Girl (30 Days)",
        "ชุดแต่งกาย สาวสดใส (30วัน)", "Outfit: Cheerful Girl (30 Days)",
        "ชุดแต่งกาย สาวสปอร์ต (30วัน)", "Outfit: Sporty Girl (30 Days)",
        "ชุดแต่งกาย สาวแอโรบิค (30วัน)", "Outfit: Aerobics Girl (30 Days)",
        "ชุดแต่งกาย หนุ่มนักดนตรี (30วัน)", "Outfit: Musician Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มพักร้อน (30วัน)", "Outfit: Vacation Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มยามว่าง (30วัน)", "Outfit: Casual Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มร็อค (30วัน)", "Outfit: Rocker Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มสีสัน (30วัน)", "Outfit: Colorful Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มอบอุ่น (30วัน)", "Outfit: Warm Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มเฟี้ยว (30วัน)", "Outfit: Cool Guy (30 Days)",
        "ชุดแต่งกาย หนุ่มโจรสลัด (30วัน)", "Outfit: Pirate Guy (30 Days)",
        "ชุดแต่งกาย แอบรักสาวข้างบ้าน (30วัน)", "Outfit: Girl Next Door Crush (30 Days)",
        "ชุดแต่งกาย แอบรักหนุ่มข้างบ้าน (30วัน)", "Outfit: Boy Next Door Crush (30 Days)",
        "ชุดแฟชั่น", "Costume",
        "ชุดแฟชั่น (หญิง) (30 วัน)", "Fashion Outfit (F) (30 Days)",
        "ชุดแม่บ้านนกแก้ว (30 วัน)", "Maid Parrot Outfit (30 Days)",
        "ชุดโยคะ(หญิง) (30 วัน)", "Yoga Outfit (F) (30 Days)",
        "ช่วยด้วย โดนรุม", "Help, I'm being ganked",
        "ช่วยถ่ายภาพหน้าจอนี้ส่งให้ทีมงานด้วยครับ", "Please take a screenshot of this and send it to our staff",
        "ช่องนี้ใส่แฟชั่นไม่ได้ - แฟชั่นมีแค่ หมวก เสื้อ กางเกง ถุงมือ รองเท้า อาวุธ ปีก ออร่ามังกร", "No Costume for this slot - Costumes are only hat, top, pants, gloves, shoes, weapon, wings, dragon aura",
        "ช่องยา", "Potion Slots",
        "ช่องลัด", "Quick Slots",
        "ช่องแลกเปลี่ยนเต็มแล้ว", "Trade slots are full",
        "ซื้อพอยต์", "Buy Points",
        "ซื้อพอยต์ผ่าน App Store", "Buy Points via App Store",
        "ซื้อสำเร็จ! หักพ้อยจริง {0:N0} · ส่งเข้าจดหมายแล้ว", "Purchased! {0:N0} Points used · sent to Mail",
        "ซื้อสำเร็จ! หักพ้อยล็อค {0:N0} · ส่งเข้าจดหมายแล้ว", "Purchased! {0:N0} Locked Points used · sent to Mail",
        "ซื้อไม่สำเร็จ ลองใหม่อีกครั้ง", "Purchase failed, please try again",
        "ซ่อน (xxx)", "Hide (xxx)",
        "ซ่อน = คำหยาบที่คนอื่นพิมพ์จะขึ้นเป็น xxx เฉพาะบนจอของเรา (ข้อความเก่าที่ขึ้นไปแล้วไม่เปลี่ยน)", "Hide = swear words other players type show as xxx on your screen only (messages already on screen do not change)",
        "ดัง {0}%", "Vol {0}%",
        "ดันเจี้ยนที่เปิดอยู่กดปุ่ม \"เข้า\" ได้เลย  -  คอลัมน์กลางบอกว่าไปคนเดียวได้ หรือต้องมีปาร์ตี้", "Tap \"Enter\" on an open Dungeon  -  the middle column shows Solo or Party",
        "ดันเจี้ยนนี้เข้าได้เฉพาะคนที่อยู่ในปาร์ตี้ - ตั้งปาร์ตี้ก่อน", "This Dungeon needs a Party - form a Party first",
        "ดาวน์โหลดเสร็จสิ้น", "Download complete",
        "ดาวน์โหลดไม่สำเร็จ", "Download Failed",
        "ดูผล", "View",
        "ดูสถานะ", "View Status",
        "ตกรอบ{0} - อันดับ {1}/{2} คะแนน {3}", "Eliminated in {0} - rank {1}/{2}, score {3}",
        "ตกรอบแล้ว", "Eliminated",
        "ตรวจพบโปรแกรมโกง", "Cheat Program Detected",
        "ตรวจราคาก่อนเปิดร้าน", "Check prices before opening",
        "ตรวจราคาทุกชิ้นให้ถูกต้องก่อนเปิดร้าน", "Check every price before opening your shop",
        "ตรวจว่าถืออาวุธชิ้นที่ต้องการอยู่ในมือขวาก่อนกดใช้", "Make sure the right weapon is in your right hand before using",
        "ตรวจสอบรายการกับ Apple ไม่ผ่าน", "Apple verification failed.",
        "ตรวจสอบอัปเดตไม่สำเร็จ", "Update Check Failed",
        "ตอนนี้ยังคืนไอเทมไม่ได้ ลองใหม่อีกครั้ง", "Can't return items right now, please try again",
        "ตอนนี้เครื่องของคุณเล่นได้ประมาณ {0} FPS", "Your device is running at about {0} FPS",
        "ตอนสงครามระบบปรับเป็น \"ต่ำสุด\" ไว้ - กดกลับค่าเดิมเพื่อใช้ภาพแบบที่คุณตั้งไว้ก่อนหน้า", "Graphics were set to \"Lowest\" during the war - tap Restore to use your previous settings",
        "ตัวละคร", "Players",
        "ตัวละคร ({0})", "Players ({0})",
        "ตัวละครจะออกจากเกมทันที และกลับไปหน้าเลือกเซิร์ฟเวอร์\nร้านของคุณจะยังเปิดขายต่อแม้คุณออฟไลน์\nกด ยืนยัน เพื่อออกเกม หรือ ยกเลิก เพื่ออยู่ในเกมต่อ", "Your character will leave the game now and return to server select\nYour stall stays open while you are offline\nTap Confirm to leave, or Cancel to stay in the game",
        "ตัวละครถูกระงับ", "Character Suspended",
        "ตัวละครล้ม - ยกเลิกการไปร้านยา", "Character died - trip to potion shop canceled",
        "ตัวละครล้มอยู่ - ฟื้นก่อนจึงจะเปิดร้านยาได้", "Character is down - revive first to open the potion shop",
        "ตัวละครอยู่ในไฟฟ้าข้ามเซิร์ฟ - กำลังพากลับเข้าสนาม...", "Your character is in the cross-server war - returning to the battlefield...",
        "ตัวละครไม่พร้อม (ตายอยู่ตอนเรียกเข้าสนาม)", "Character not ready (dead when called in)",
        "ตัวละครไม่แสดง - ช่วยถ่ายรูปหน้านี้ส่งให้ทีมงาน\n", "Characters not showing - please screenshot this page and send it to staff\n",
        "ตัวเกมนี้ยังไม่มีระบบคุยด้วยเสียง - อัปเดตตัวเกมเวอร์ชันใหม่", "This version has no voice chat - please update the game",
        "ตัวเลขดาเมจ", "Damage Numbers",
        "ตั้งข้อความ", "Set Lines",
        "ตั้งข้อความแชทด่วน", "Quick Chat Messages",
        "ตั้งค่า", "Settings",
        "ตั้งค่าคุยด้วยเสียง", "Voice chat settings",
        "ตั้งค่าสุ่มแจกบัตรพ้อยหลังศึก (GM)", "Post-War Point Card Draw Settings (GM)",
        "ตั้งล่าสุดโดย {0} เมื่อ {1}", "Last set by {0} at {1}",
        "ตายอยู่ - ฟื้นก่อนถึงจะเข้าได้", "You are dead - revive before entering",
        "ตายอยู่ คืนไอเทมไม่ได้", "You're dead - can't return items now",
        "ตายไม่ตกรอบ - เกิดใหม่จุดสุ่ม อมตะ 5 วิ (โจมตีก่อน = หมดอมตะ)", "Dying doesn't knock you out - respawn at a random point with 5 s immunity (attacking ends it)",
        "ตำนาน", "Legend",
        "ตำแหน่งของคุณไม่มีสิทธิ์หยิบของจากคลังสโมสร", "Your rank can't take items from the Club Locker",
        "ตำแหน่งของคุณไม่มีสิทธิ์ใช้คลังสโมสร", "Your rank can't use the Club Locker",
        "ติดท็อป 10 ของอันดับไหนก็ได้ (เลเวล ฆ่า รวย กิลด์ ฯลฯ) จะได้ฉายาเอง ระบบคำนวณอันดับใหม่ทุก 10 นาที", "Reach the top 10 of any ranking (level, kills, rich, guild, etc.) to get a title automatically. Ranks are recalculated every 10 minutes.",
        "ติดผลสกิลห้ามใช้ยา - ใช้น้ำยาไม่ได้อีก {0} วินาที", "Potion-block effect - can't use potions for {0} sec",
        "ติดผลสกิลห้ามใช้สกิล ใช้สกิลไม่ได้จนกว่าผลจะหมด", "Silenced - can't use skills until the effect ends",
        "ติดผลสกิลห้ามใช้สกิลอีก {0} วินาที", "Skills silenced for {0} more sec",
        "ติดสตั้นจากสกิล ใช้การ์ด/ม้วนเคลื่อนย้ายไม่ได้อีก {0} วินาที", "Stunned - can't use teleport cards/scrolls for {0} sec",
        "ติดสตั้นอยู่ เดินไม่ได้จนกว่าจะหาย", "You're stunned and can't move until it wears off",
        "ติดสตั้นอยู่ ใช้สกิลไม่ได้จนกว่าจะหาย", "Stunned - can't use skills until it wears off",
        "ติดสตั้นอีก {0} วินาที", "Stunned for {0} more sec",
        "ติดเมฆ Dark Clouds มองไม่เห็น - ล็อกเป้า/โจมตี/ใช้สกิลใส่คนอื่นไม่ได้จนกว่าจะหลุด", "Blinded by Dark Clouds - can't target, attack or use skills on others until it wears off",
        "ตีบวก +{0}", "Upgrade +{0}",
        "ตีเสา 3 บ้าน ระหว่างสถาบัน", "3-pillar war between schools",
        "ตีแล้ว \"{0}\" จะกลายเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมาย ฝากคลังกิลด์ไม่ได้ ขาย NPC ได้)", "After upgrading, \"{0}\" becomes Bound (no trade, stall, consignment, Mail or Club locker; can sell to NPC)",
        "ตี้", "Party",
        "ตี้ + กิล", "Party + Guild",
        "ตี้ของคุณ", "Your Party",
        "ต่ำกว่า +4 สำเร็จแน่นอน ไม่มีความเสี่ยง", "Below +4 always succeeds, no risk",
        "ต่ำลง", "Lower",
        "ต่ำสุด", "Lowest",
        "ต่ำสุด = ลดความละเอียด ปิดเงา เอฟเฟกต์เฉพาะของตัวเอง และคนอื่นแสดงแบบไม่ใส่ชุด - ยังเห็นผู้เล่นทุกคนเหมือนเดิม", "Lowest = lower resolution, no shadows, only your own effects, others shown without costumes - you still see every player",
        "ต่ำสุด = ลื่น + เอฟเฟกต์ต่ำเฉพาะตัวเอง + คนอื่นไม่ใส่ชุด (เครื่องอ่อน/สงคราม)\nลื่น = ปิดเงา + ลดความละเอียด | ชัด = ความละเอียดเต็ม เงาไกล\nการตั้งค่ามีผลทันทีและจำไว้ให้ตอนเปิดเกมครั้งหน้า", "Lowest = Smooth + low effects, own only + others without costume (weak device/war)\nSmooth = no shadows + lower resolution | Sharp = full resolution, far shadows\nChanges apply instantly and are remembered next time",
        "ต้องคืนด้วยตัวละครที่ได้รับไอเทมชิ้นนี้", "Return it with the character that received this item",
        "ต้องดาวน์โหลดเพิ่ม {0} รายการ\nขนาดรวม {1}\nปัดแอปขึ้นเพื่อปิดเกม หรือกดเริ่มดาวน์โหลด", "{0} files to download\nTotal size {1}\nSwipe the app away to close, or press Download",
        "ต้องดาวน์โหลดเพิ่ม {0} รายการ\nขนาดรวม {1}\nแนะนำให้เชื่อมต่อ WiFi", "{0} files to download\nTotal size {1}\nWiFi recommended",
        "ต้องมีปาร์ตี้หรือกิลด์ก่อน จึงจะคุยด้วยเสียงได้", "Join a party or guild to use voice chat",
        "ต้องอยู่กิลครบ 3 วันก่อน จึงจะโหวตได้", "You must be in the guild for 3 days before you can vote",
        "ต้องอยู่ชาแนลที่จัดศึก", "You must be on the war Channel",
        "ต้องอยู่ในสนามอย่างน้อย (นาที)", "Min. time in battle (minutes)",
        "ต้องเปิดโหมด PK ก่อน", "Turn on PK mode first",
        "ต้องเรียกสัตว์เลี้ยงจากบัตรนี้ออกมาก่อนอย่างน้อยหนึ่งครั้ง", "Summon the pet from this card at least once first",
        "ต้องไม่อยู่ชมรม และทำได้เฉพาะแผนที่ที่กำหนด\nจะกลับสู่หน้าเลือกตัวละครเมื่อสำเร็จ", "You must not be in a Club, and only on certain maps\nReturns to character select when done",
        "ถอด {0} ออกจากพันธมิตร", "Remove {0} from Alliance",
        "ถอดสโมสร {0} ออกจากพันธมิตร?", "Remove Club {0} from the alliance?",
        "ถอนเสียงแล้ว", "Vote withdrawn",
        "ถอยก่อน ตั้งหลักจุดเดิม", "Fall back, regroup at the same spot",
        "ถัดไป >", "Next >",
        "ถึงร้านยาแล้ว - ซื้อยาเสร็จกดเปิดบอทเองได้เลย", "At the potion shop - after buying, turn the bot back on yourself",
        "ถูกควบคุมอยู่ ขยับเองไม่ได้", "You're being controlled and can't move",
        "ถูกควบคุมอยู่ เก็บของไม่ได้", "Under crowd control - can't pick up items",
        "ถูกควบคุมอยู่ ใช้สกิลไม่ได้", "Under crowd control - can't use skills",
        "ถูกยั่วยุอยู่ - เลือกเป้าหมายอื่นไม่ได้จนกว่าผลจะหมด", "Taunted - can't switch targets until the effect ends",
        "ถ้าจะห่อกลับเพื่อส่งต่อ ต้องใช้กระดาษห่อของขวัญใบใหม่", "To wrap it again for passing on, you need new wrapping paper",
        "ถ้าพลาด: ", "If it fails: ",
        "ถ้ายันต์ถูกใช้ในครั้งนี้ \"{0}\" จะกลายเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้)", "If a charm is used this time, \"{0}\" becomes Bound (no trade, stall, consignment or Mail)",
        "ถ้ารีเซ็ต ระดับตีบวกจะกลับเป็น +0", "On a reset, the upgrade level goes back to +0",
        "ทรงผมขุนนางชาย (30 วัน)", "Noble Hairstyle M (30 Days)",
        "ทรงผมคลื่นทะเลชาย (30 วัน)", "Ocean Wave Hairstyle M (30 Days)",
        "ทรงผมทันสมัยหญิง (30 วัน)", "Modern Hairstyle F (30 Days)",
        "ทรงผมบ็อบเทสีบลอนด์หญิง (30 วัน)", "Blonde Bob Hairstyle F (30 Days)",
        "ทรงผมบ๊อบ (30 วัน)", "Bob Hairstyle (30 Days)",
        "ทรงผมประบ่าชาย (30 วัน)", "Shoulder-Length Hairstyle M (30 Days)",
        "ทรงผมปีกเทวดา(15 วัน)", "Angel Wing Hairstyle (15 Days)",
        "ทรงผมพเนจรชาย (30 วัน)", "Wanderer Hairstyle M (30 Days)",
        "ทรงผมมัดมวยหญิง (30 วัน)", "Bun Hairstyle F (30 Days)",
        "ทรงผมสตรีสูงศักดิ์ (30 วัน)", "Noble Lady Hairstyle (30 Days)",
        "ทรงผมสั้นน่ารักชาย (30 วัน)", "Cute Short Hairstyle M (30 Days)",
        "ทรงผมสาวทรงเสน่ห์ (30 วัน)", "Charming Hairstyle F (30 Days)",
        "ทรงผมสาวอิตาลี (30 วัน)", "Italian Girl Hairstyle (30 Days)",
        "ทรงผมสีทองทันสมัยชาย (30 วัน)", "Modern Golden Hairstyle M (30 Days)",
        "ทรงผมหน้าม้าชาย (30 วัน)", "Bangs Hairstyle M (30 Days)",
        "ทรงผมหยักศก (30 วัน)", "Wavy Hairstyle (30 Days)",
        "ทรงผมหยักศกสีแดงชาย (30 วัน)", "Red Wavy Hairstyle M (30 Days)",
        "ทรงผมเจ้าสาว (30 วัน)", "Bridal Hairstyle (30 Days)",
        "ทำลาย", "Destroy",
        "ทำลายไอเทม", "Destroy Item",
        "ทำเครื่องประดับ 1", "Making Accessories I",
        "ทำเครื่องประดับ 2", "Making Accessories II",
        "ทำเครื่องประดับ 3", "Making Accessories III",
        "ทำได้ตอนนี้", "Can make now",
        "ทิ้งไอเทมลงพื้น", "Drop Item",
        "ท็อป 10", "Top 10",
        "ท็อป {0} ผ่าน", "Top {0} advance",
        "ท้าดวลแบบสโมสรได้เฉพาะหัวหน้าสโมสร กับหัวหน้าสโมสรอื่น", "Only Club leaders can challenge other Club leaders to a Club duel",
        "นักดาบ", "Swordsman",
        "นักธนู", "Archer",
        "นักมายากล", "Magician",
        "นักวิทยาศาสตร์", "Scientist",
        "นักหมัด", "Brawler",
        "นักเวทย์", "Shaman",
        "นับถอยหลัง", "Countdown",
        "นินจา", "Ninja",
        "นโยบายความเป็นส่วนตัว", "Privacy Policy",
        "น้อยกว่า 1 นาที", "less than 1 min",
        "น้ำยาต่างๆ", "Elixirs",
        "น้ำยาลืมจิต 200", "Forget Elixir 200",
        "น้ำยาลืมจิต 300", "Forget Elixir 300",
        "น้ำยาลืมจิต100", "Forget Elixir 100",
        "น้ำยาลืมจิต60", "Forget Elixir 60",
        "น้ำยาเสริมพลังแบบสุดยอด 24ชม.", "Ultimate Power Elixir 24h",
        "บล็อก {0} แล้ว", "Blocked {0}",
        "บล็อกผู้เล่น", "Block Player",
        "บล็อกผู้เล่นนี้", "Block This Player",
        "บล็อกผู้เล่นนี้ด้วยไหม?", "Also block this player?",
        "บล็อกผู้เล่นนี้อยู่แล้ว", "You have already blocked this player",
        "บล็อกผู้เล่นนี้ไหม?", "Block this player?",
        "บอท: {0}", "Bot: {0}",
        "บอท: เปิด \"เติมยาออโต้ (สงคราม)\" อยู่ - ระบบนั้นกดยาแทนบอท (ตั้ง % ยาในหน้านั้น)", "Bot: \"Auto Potion (War)\" is on - it uses potions instead of the bot (set potion % on that page)",
        "บอท: ไม่มียาฟื้น{0}ในกระเป๋า - บอทกดยาให้ไม่ได้ ซื้อยาที่ร้านค้าก่อน", "Bot: no {0} potions in bag - bot can't use potions. Buy some at the shop first",
        "บอร์ดล้ำยุค", "Futuristic Board",
        "บังคับเป้าหมาย", "Control Target",
        "บังคับเป้าหมาย: แตะพื้นเพื่อสั่งเดิน", "Controlling target: tap the ground to move it",
        "บัญชีถูกระงับ", "Account Suspended",
        "บัญชีนี้กำลังออนไลน์อยู่ - ถ้าเพิ่งหลุดจากเกม รอสักครู่แล้วลองใหม่", "This account is already online - if you just disconnected, wait a moment and try again",
        "บัญชีนี้ถูกระงับการใช้งาน", "This account has been suspended",
        "บัตร 100 พ้อยไม่ล็อค", "100 Points Card (Unlocked)",
        "บัตร VIP ขายออโต้ (30 วัน)", "VIP Auto-Sell Card (30 Days)",
        "บัตรกลับจุดเกิด 30 วัน", "Return to Spawn Card 30 Days",
        "บัตรค้นหาของในร้านค้า (7 วัน)", "Shop Search Card (7 Days)",
        "บัตรตั้งชื่อสัตว์เลี้ยง", "Pet Naming Card",
        "บัตรต่างๆ", "Cards",
        "บัตรปรับเรท 1 ชิ้น", "Rate Reroll Card x1",
        "บัตรย้อนกลับจุดเกิด 30 วัน", "Recall to Spawn Card 30 Days",
        "บัตรรถโดยสารประจำทาง 30 วัน", "Bus Pass 30 Days",
        "บัตรล็อก", "Lock Card",
        "บัตรล็อก \"{0}\"", "lock card \"{0}\"",
        "บัตรล็อกในกระเป๋า: {0}", "Lock cards in bag: {0}",
        "บัตรล็อค2เรท", "2-Rate Lock Card",
        "บัตรล็อคเรทพิเศษ", "Special Rate Lock Card",
        "บัตรวาร์ปหาเพื่อน 30 วัน", "Warp to Friend Card 30 Days",
        "บัตรสกิลคู่สัตว์เลี้ยง", "Pet Dual Skill Card",
        "บัตรสร้างตัวละครใหม่", "New Character Card",
        "บัตรสัตว์เลี้ยงนางฟ้า", "Fairy Pet Card",
        "บัตรสัตว์เลี้ยงลิง", "Monkey Pet Card",
        "บัตรสัตว์เลี้ยงหมาจิ้งจอก", "Fox Pet Card",
        "บัตรสแตมป์", "Stamp Card",
        "บัตรอนุญาตขายของ 30 วัน", "Vendor License Card 30 Days",
        "บัตรเข้าถึงล็อกเกอร์ 30 วัน", "Locker Access Card 30 Days",
        "บัตรเข้าพรีเมี่ยมแมพ (24 ชั่วโมง)", "Premium Map Pass (24 Hours)",
        "บัตรเช่าล็อกเกอร์ (30 วัน)", "Locker Rental Card (30 Days)",
        "บัตรเปลี่ยนชื่อ", "Name Change Card",
        "บัตรเปลี่ยนทรงผม", "Hairstyle Change Card",
        "บัตรเปลี่ยนสถาบัน MP", "School Change Card MP",
        "บัตรเปลี่ยนสถาบัน PH", "School Change Card PH",
        "บัตรเปลี่ยนสถาบัน SG", "School Change Card SG",
        "บัตรเปลี่ยนสีสัตว์เลี้ยง", "Pet Color Change Card",
        "บัตรเปลี่ยนอาชีพ", "Class Change Card",
        "บัตรเพิ่มความจุเป้", "Bag Expansion Card",
        "บัตรเลี้ยงนกฮูก", "Owl Pet Card",
        "บัตรเลี้ยงนกแก้ว", "Parrot Pet Card",
        "บัตรเลี้ยงสุนัข", "Dog Pet Card",
        "บัตรเลี้ยงสุนัข 30 วัน", "Dog Pet Card 30 Days",
        "บัตรเลี้ยงหมี", "Bear Pet Card",
        "บัตรเลี้ยงเสือขาว", "White Tiger Pet Card",
        "บัตรแท็กซี่ (7 วัน)", "Taxi Card (7 Days)",
        "บัตรแปลงเพศ", "Gender Change Card",
        "บัตรใบนี้ต้องล็อกครบ {0} ช่องพอดี (เลือกไว้ {1})", "This card must lock exactly {0} slot(s) ({1} picked)",
        "บัตรใบนี้ต้องล็อกครบ {0} ช่องพอดี แต่ไอเทมมีออปชันแค่ {1} ช่อง", "This card must lock exactly {0} slot(s), but the item has only {1} option(s)",
        "บันทึกข้อความแชทด่วนแล้ว", "Quick chat messages saved",
        "บันทึกเสียงไม่สำเร็จ ลองใหม่อีกครั้ง", "Could not save your vote, please try again",
        "บันทึกไม่สำเร็จ ยังไม่มีอะไรเปลี่ยน ลองใหม่อีกครั้ง", "Save failed, nothing changed - please try again",
        "บุก! ตามมาเลย", "Attack! Follow me",
        "ปกติ  →  ห่อของขวัญ", "Normal  →  Gift-wrapped",
        "ปรับกราฟิกเป็นต่ำสุดแล้ว - คืนค่าเดิมได้ที่ ตั้งค่า > จอภาพ", "Graphics set to Lowest - restore in Settings > Display",
        "ปรับกราฟิกเป็นต่ำสุดแล้ว - เปลี่ยนกลับได้ที่ ตั้งค่า > จอภาพ", "Graphics set to Lowest - change back in Settings > Display",
        "ปรับเลย", "Switch Now",
        "ปลดบล็อกได้ที่เมนูเพื่อน > บล็อก", "You can unblock in Friends > Blocked",
        "ปาร์ตี้ล้มไปแล้วในรอบนี้ · ออกจากแมพแล้วเข้าใหม่จึงจะเกิดอีก", "Party already beat it this run · leave the map and re-enter to respawn it",
        "ปิด PK", "PK Off",
        "ปิดอยู่", "Off",
        "ปิดเสียง", "Mute",
        "ปิดเสียงทั้งหมด", "Mute all voice",
        "ปิดเสียงอยู่", "Muted",
        "ปิดเองใน {0} วิ", "Closes in {0}s",
        "ปิดไมค์", "Mic off",
        "ปีก", "Wings",
        "ปีกวายุ (10 วัน)", "Wind Wings (10 Days)",
        "ปีกและประดับ", "Wings & Accessories",
        "ปุ่มปาร์ตี้", "Party Button",
        "ปุ่มสกิล 1", "Skill 1",
        "ปุ่มสกิล 10", "Skill 10",
        "ปุ่มสกิล 11", "Skill 11",
        "ปุ่มสกิล 12", "Skill 12",
        "ปุ่มสกิล 2", "Skill 2",
        "ปุ่มสกิล 3", "Skill 3",
        "ปุ่มสกิล 4", "Skill 4",
        "ปุ่มสกิล 5", "Skill 5",
        "ปุ่มสกิล 6", "Skill 6",
        "ปุ่มสกิล 7", "Skill 7",
        "ปุ่มสกิล 8", "Skill 8",
        "ปุ่มสกิล 9", "Skill 9",
        "ปุ่มหน้าสกิล 1", "Skill Page 1",
        "ปุ่มหน้าสกิล 2", "Skill Page 2",
        "ปุ่มหน้าสกิล 3", "Skill Page 3",
        "ปุ่มหน้าสกิล 4", "Skill Page 4",
        "ปุ่มเควส", "Quest Button",
        "ปุ่มเลือกเป้า", "Target Button",
        "ปุ่มแชท", "Chat Button",
        "ปุ่มแชทด่วน", "Quick Chat Button",
        "ปุ่มโจมตี", "Attack Button",
        "ป้องกัน % (ของสวม)", "Defense % (gear)",
        "ป้ายเหนือหัว - ตัวเอง", "Nameplate - yourself",
        "ป้ายเหนือหัว - ผู้เล่นคนอื่น", "Nameplate - other players",
        "ผงไข่มุก ผงทับทิม (ปิด = บอทไม่ขายผง)", "Pearl and ruby powder (off = Auto never sells powder)",
        "ผล: ยันต์กันรีเซ็ต - สวมไว้ตอนตีบวกของระดับ +4 ถึง +7 ถ้าครั้งนั้นระดับจะรีเซ็ต ยันต์กันไว้ให้ ระดับคงเดิม", "Effect: anti-reset charm - worn while upgrading an item at +4 to +7, it keeps the grade when an attempt would reset it",
        "ผล: ยันต์กันแตก - สวมไว้ตอนตีบวก ถ้าครั้งนั้นของจะแตก ยันต์กันไว้ให้ ของไม่หาย", "Effect: anti-break charm - worn while upgrading, it saves the item when an attempt would break it",
        "ผล: ยันต์เพิ่มโอกาสตีบวก - สวมไว้ตอนตีบวกของระดับ +4 ถึง +7 โอกาสสำเร็จเพิ่มขึ้น", "Effect: upgrade chance charm - worn while upgrading an item at +4 to +7, it raises the success chance",
        "ผล: สวมไว้ ตอนตายกดคืนชีพ ณ จุดที่ตายได้ (แมพศึกบางแมพใช้ไม่ได้)", "Effect: while worn, you can revive on the spot when you die (not usable on some war maps)",
        "ผลรอบ", "Results",
        "ผลศึกล่าสุด", "Latest War Results",
        "ผลสุ่มยังไม่ถูกบันทึกจนกว่าจะกด \"เก็บผลนี้\" · ค่าปรับ การ์ด และบัตรล็อกที่ใช้ไม่คืน", "Results aren't saved until you tap \"Keep\" · fee, card and lock card are not refunded",
        "ผลิต", "Craft",
        "ผลิต {0} x{1}", "Craft {0} x{1}",
        "ผลิตไม่สำเร็จ (โอกาสสำเร็จ {0}%) - วัตถุดิบและค่าธรรมเนียมถูกใช้ไปแล้ว", "Crafting failed ({0}% success chance) - materials and fee are used up",
        "ผลใหม่ไม่ติดออปชันเลย - เก็บแล้วจะปรับเรทชิ้นนี้อีกไม่ได้", "The new roll has no options - keep it and this item can't be re-rolled again",
        "ผูกติดตัว / ห้ามแลกเปลี่ยน (ขายร้านค้า NPC ได้ ห้ามตั้งร้าน ทิ้ง ห่อ หรือส่งต่อ)", "Bound / Not tradable (can sell to NPC shops; cannot stall, drop, wrap or pass on)",
        "ผู้ขายไม่ว่าง ลองใหม่อีกครั้ง", "Seller is busy - please try again",
        "ผู้ฆ่าล่าสุด: <color=#b0a592>ยังไม่มีใครฆ่า</color>", "Last killer: <color=#b0a592>No one yet</color>",
        "ผู้ฆ่าล่าสุด: <color=#ffd25a>{0}</color> <color=#b0a592>· {1}</color>", "Last killer: <color=#ffd25a>{0}</color> <color=#b0a592>· {1}</color>",
        "ผู้ชนะ: ยึดครบ 3 จุด หรือถือ 2 จุดขึ้นไปเมื่อหมดเวลา\n", "Win: capture all 3 points, or hold 2+ when time runs out\n",
        "ผู้มีสิทธิ์ = อยู่ในสนามครบเวลาขั้นต่ำ · 1 คนได้สิทธิ์ 1 ตัว (บัญชี/เครื่องเดียวกัน หรือ ตี้+IP เดียวกัน) · สุ่มหลังศึกจบ ส่งบัตรทางจดหมาย และประกาศรายชื่อทั้งเซิร์ฟ · รอบเวลาไฟฟ้าใส่ได้หลายรอบ เช่น 19:00 22:00", "Eligible = stayed in battle for the minimum time · 1 entry per person (same account/device, or same party+IP) · Drawn after the war, card sent by Mail, winners announced server-wide · School War times can list several, e.g. 19:00 22:00",
        "ผู้เล่น: {0}", "Player: {0}",
        "ผู้เล่นคนนี้ปิดการแสดงรายละเอียดไอเทม - ดูค่าปรับเรทไม่ได้", "This player hides item details - rolled stats can't be viewed",
        "ผู้ได้รางวัล {0} คน: ", "{0} winners: ",
        "ผ่าน{0}! อันดับ {1}/{2} คะแนน {3}", "Cleared {0}! Rank {1}/{2}, score {3}",
        "ฝากของเข้าคลังสโมสร", "Deposit to Club Locker",
        "พร้อมแล้ว - ไมค์พูดเข้าห้อง{0}", "Ready - mic talks to {0}",
        "พฤหัสบดี", "Thursday",
        "พัก", "Break",
        "พักสักครู่ แล้วสุ่มกลุ่มรอบถัดไป", "Short break, then new groups for the next round",
        "พันธมิตร: {0}", "Alliance: {0}",
        "พาหนะ", "Vehicle",
        "พิมพ์ชื่อไอเทม", "Type item name",
        "พื้นที่กำลังบีบ!", "Zone is shrinking!",
        "พื้นที่จะบีบใน {0}", "Zone shrinks in {0}",
        "พื้นที่ปลอดภัย ใช้สกิลโจมตีผู้เล่นไม่ได้", "Safe zone - can't use attack skills on players",
        "พุธ", "Wednesday",
        "พูดเข้าห้อง", "Talk to",
        "พูดในกิล", "Talk to guild",
        "พูดในตี้", "Talk to party",
        "พ้อย", "Points",
        "พ้อยจริง", "Points",
        "พ้อยจริง {0:N0} · ล็อค {1:N0}", "Points {0:N0} · Locked {1:N0}",
        "พ้อยล็อค", "Locked Points",
        "ฟังทั้งตี้และกิล", "Hear party + guild",
        "ฟังเฉพาะกิล", "Hear guild only",
        "ฟังเฉพาะตี้", "Hear party only",
        "ฟังเสียงกิล", "Hear guild",
        "ฟังเสียงตี้", "Hear party",
        "ฟื้นฟู CP ด้วย :{0}{1}", "Also restores CP :{0}{1}",
        "มอนสเตอร์ ({0})", "Monsters ({0})",
        "มอเตอร์ไซค์ EVO", "Motorbike EVO",
        "มอเตอร์ไซค์ Free wing", "Motorbike Free Wing",
        "มอเตอร์ไซค์ Hyper-Fourth", "Motorbike Hyper-Fourth",
        "มอเตอร์ไซค์ active", "Motorbike Active",
        "มานา (MP)", "MP",
        "มี {0} (ล็อกได้ {1} ช่อง) แต่ยังไม่ได้เลือกช่องล็อก - รอบนี้ไม่ใช้บัตร", "Have {0} (locks {1} slot(s)) but no slot picked - card not used this time",
        "มีของมีค่า {0} ชิ้น", "{0} valuable item(s)",
        "มีข้อมูลอัปเดตใหม่", "New Update Available",
        "มีดีบักเกอร์เกาะตัวเกม", "A debugger is attached to the game",
        "มีบัตรล็อกในกระเป๋า แต่ยังไม่ได้วางบนแท่น", "Lock card in bag, but not placed on the bench",
        "มีบัตรสแตมป์ใบเดียว ไม่มีใบอื่นให้เปลี่ยน", "Only one Stamp Card - no other to switch to",
        "มีผลสุ่มรอเลือกอยู่ - กด \"เก็บผลนี้\" หรือ \"ทิ้งผล\"", "A roll result is waiting - tap \"Keep\" or \"Discard\"",
        "มีผลสุ่มรอเลือกอยู่ - กด \"เก็บผลนี้\" หรือ \"ทิ้งผล\" ก่อน", "A roll result is waiting - tap \"Keep\" or \"Discard\" first",
        "มีสมาชิกคนอื่นกำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง", "Another member is using the Club Locker - try again later",
        "มีหินชนิดเดียวกันแบบไม่ผูกในกระเป๋า {0} ก้อน - เลือกกองนั้นแทนได้ ของจะไม่ผูก", "You have {0} unbound stones of the same kind - pick that stack instead and the item stays unbound",
        "มีออปชันสุ่ม", "has random options",
        "มีอัปเดตใหม่บน Google Play", "A new update is available on Google Play",
        "มีแฟชั่นถาวรจากยอดสะสม {0} ชิ้น - ขายแล้วกดรับใหม่จากเว็บไม่ได้", "{0} permanent top-up fashion piece(s) included - once sold, they can't be claimed again from the website",
        "มีโปรแกรมเกาะตัวเกม (ดีบักเกอร์ / GameGuardian / Frida)", "A program is attached to the game (debugger / GameGuardian / Frida)",
        "มึน", "Stun",
        "มือซ้ายชุด 2", "Left Hand Set 2",
        "มุมกล้อง สูง/ต่ำ (2.5D): {0:0}°  (PC: PageUp / PageDown)", "Camera height (2.5D): {0:0}°  (PC: PageUp / PageDown)",
        "ยกเลิกการซื้อ", "Purchase cancelled",
        "ยกเลิกการสมัคร School War แล้ว", "School War registration canceled",
        "ยกเลิกการไปร้านยา ({0})", "Trip to potion shop canceled ({0})",
        "ยอดฝีมือ", "Elite",
        "ยังมีของ/เงินค้างอยู่ในจดหมาย - รับก่อนแล้วค่อยลบ", "The mail still has items/money - take them before deleting",
        "ยังมีของ/เงินค้างอยู่ในจดหมายฉบับนี้ - กด \"รับของ\" ก่อนแล้วค่อยลบ", "This mail still has items/money - press \"Claim\" before deleting",
        "ยังร่ายสกิลไม่ได้ตอนนี้ - ลองใหม่อีกครั้ง", "Can't cast right now - please try again",
        "ยังเป็นค่าตั้งต้น (ยังไม่มีใครบันทึก)", "Still default (nobody has saved yet)",
        "ยังไม่ติดอันดับ", "Not ranked yet",
        "ยังไม่มีการฆ่า", "No kills yet",
        "ยังไม่มีกิลด์", "You are not in a guild",
        "ยังไม่มีข้อมูล", "No data yet",
        "ยังไม่มีข้อมูลฝั่งนี้", "No data on this side yet",
        "ยังไม่มีข้อมูลอันดับ", "No rank data yet",
        "ยังไม่มีฉายา", "No titles yet",
        "ยังไม่มีตัวละคร\nกด {0} เพื่อสร้างตัวละครแรก", "No characters yet\nPress {0} to create your first character",
        "ยังไม่มีบันทึกการหมุน (การหมุนก่อนอัปเดตนี้ไม่มีรายชื่อ)", "No spins recorded yet (spins before this update have no names)",
        "ยังไม่มีปาร์ตี้", "You are not in a party",
        "ยังไม่มีผลศึก - จะแสดงหลังศึกรอบถัดไปจบ", "No results yet - shown after the next war ends",
        "ยังไม่มีผลสุ่มให้เก็บ - กด \"สุ่มใหม่\" ก่อน", "No result to keep yet - tap \"Reroll\" first",
        "ยังไม่มีพันธมิตร · ชวนได้โดยแตะตัวละครหัวหน้าสโมสรอื่น แล้วกด \"{0}\" (สูงสุด {1} สโมสร)", "No alliance yet · Tap another Club's leader and press \"{0}\" (max {1} Clubs)",
        "ยังไม่มีรอบ - GM พิมพ์ /roulette <ชื่อรอบ> เพื่อเริ่ม", "No round yet - GM types /roulette <round name> to start",
        "ยังไม่มีรอบในตาราง", "No round scheduled",
        "ยังไม่มีรายชื่อให้โหวต", "No members to vote for yet",
        "ยังไม่มีอันดับ", "No rankings yet",
        "ยังไม่มีเซิร์ฟเวอร์เกมเปิดให้เข้า กรุณาลองใหม่ภายหลัง", "No game server is open yet. Please try again later",
        "ยังไม่มีใครอยู่ในห้องเสียง", "Nobody is in voice yet",
        "ยังไม่รู้จักแพ็กเกจนี้ ระบบจะลองใหม่อัตโนมัติ", "Unknown package. Retrying automatically.",
        "ยังไม่เปิดกิจกรรม", "Event not open",
        "ยังไม่เปิดรับสมัคร", "Registration is not open yet",
        "ยังไม่เปิดโหวต", "Voting is not open",
        "ยังไม่ได้ตั้งข้อความ - กด \"ตั้งข้อความ\" ข้างล่าง", "No lines set yet - tap \"Set Lines\" below",
        "ยังไม่ได้ยืนยันอีเมล", "Email Not Verified",
        "ยังไม่ได้รับข้อมูลจากเซิร์ฟเวอร์ กดรีเฟรชเพื่อลองใหม่", "No reply from the server yet. Tap Refresh to try again",
        "ยังไม่ได้อยู่ในห้องแชท — แตะผู้เล่นแล้วเลือก \"ชวนเข้าห้อง\"", "Not in a chat room — tap a player and choose \"Invite to Room\"",
        "ยันต์ \"{0}\" ที่สวมอยู่", "equipped charm \"{0}\"",
        "ยันต์กันรีเซ็ต: มีในกระเป๋า แต่ยังไม่ได้สวม", "Anti-reset charm: in your bag but not equipped",
        "ยันต์กันรีเซ็ต: สวมอยู่ (พลาดแล้วลดระดับลงแทนการรีเซ็ต)", "Anti-reset charm: equipped (a failure drops a level instead of resetting)",
        "ยันต์เพิ่มโอกาส/กันรีเซ็ต มีผลเฉพาะ +4 ถึง +8 - ครั้งนี้จะไม่ถูกใช้", "Success/anti-reset charms only work from +4 to +8 - not used this time",
        "ยันต์เพิ่มโอกาส: มีในกระเป๋า แต่ยังไม่ได้สวม", "Success charm: in your bag but not equipped",
        "ยันต์เพิ่มโอกาส: สวมอยู่ (เพิ่มโอกาสสำเร็จ · ใช้ 1 ชิ้นทุกครั้งที่ตี)", "Success charm: equipped (raises success chance · uses 1 per upgrade)",
        "ยันต์เพิ่มโอกาส: สวมอยู่ แต่ไม่ทำงานเมื่อสวมยันต์กันรีเซ็ตด้วย", "Success charm: equipped, but it doesn't work with an anti-reset charm equipped",
        "ยาหมด", "Out of Potions",
        "ยาออโต้สงคราม", "War Auto Potion",
        "ยึดเกาะ", "Island Capture",
        "ยืนยัน เปิดร้าน", "Confirm, open shop",
        "ยืนยันคืนไอเทม", "Confirm return",
        "ยืนยันตีบวก", "Confirm Upgrade",
        "ยืนยันปรับเรท", "Confirm Re-roll",
        "ยืนยันผลิต - ของจะผูกติดตัว", "Confirm Craft - Item Will Be Bound",
        "ยืนยันภารกิจ การดูแลของโรงเรียน", "Confirm Quest: Consideration of School",
        "ยืนยันภารกิจ การทดลองของชมรมวิทยาศาสตร์ 1", "Confirm Quest: Experiment of Science Dept. I",
        "ยืนยันภารกิจ การทดลองของชมรมวิทยาศาสตร์ 2", "Confirm Quest: Experiment of Science Dept. II",
        "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 1", "Confirm Quest: School Voluntary Work I",
        "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 2", "Confirm Quest: School Voluntary Work II",
        "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 3", "Confirm Quest: School Voluntary Work III",
        "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 4", "Confirm Quest: School Voluntary Work IV",
        "ยืนยันภารกิจ ทำเครื่องประดับ 1", "Confirm Quest: Making Accessories I",
        "ยืนยันภารกิจ ทำเครื่องประดับ 2", "Confirm Quest: Making Accessories II",
        "ยืนยันภารกิจ ทำเครื่องประดับ 3", "Confirm Quest: Making Accessories III",
        "ยืนยันภารกิจ รูปภาพปริศนา", "Confirm Quest: Unidentifiable Blueprint",
        "ยืนยันภารกิจ อัพเกรดอาวุธ", "Confirm Quest: Weapon Renewal",
        "ยืนยันห่อไอเทม", "Confirm Wrap",
        "ยืนยันเปลี่ยนอาชีพ", "Confirm Class Change",
        "ยุบพันธมิตร", "Disband Alliance",
        "ยุบพันธมิตรทั้งหมด? ทุกสโมสรจะไม่เป็นพันธมิตรกันอีก", "Disband the whole alliance? No Clubs will be allied anymore",
        "ย้อนกลับไม่ได้ - ถ้าจะเปลี่ยนอีกต้องใช้บัตรใบใหม่", "This can't be undone - changing again needs a new card",
        "ย้ายไปช่อง {0} ก่อนจึงจะสมัครได้", "Move to channel {0} to sign up",
        "ย้ายไปสถาบัน {0}?\n", "Transfer to {0}?\n",
        "รวม {0}", "Total {0}",
        "รวมพลที่จุดเกิด", "Gather at the spawn point",
        "รหัส {0}", "Code {0}",
        "รอตี้เข้า", "Awaiting Party",
        "รอบ {0} / {1}", "Round {0} / {1}",
        "รอบก่อนเกมปิดตัวระหว่างเปิดหน้าตัวเลือก", "Last time, the game closed while opening the Options screen",
        "รอบชิง", "the Final",
        "รอบชิง: คะแนนสูงสุด = แชมป์", "Final: highest score = champion",
        "รอบถัดไป {0} · จัดที่ช่อง {1}", "Next round {0} · on channel {1}",
        "รอบที่ {0}", "Round {0}",
        "รอบละ {0} นาที", "{0} min per round",
        "รอยืนยัน", "Pending",
        "รอสักครู่...", "Please wait...",
        "รอเริ่ม", "Waiting to Start",
        "ระบบขัดข้อง จะลองใหม่อัตโนมัติ", "System error. Retrying automatically.",
        "ระบบคืนไอเทมปิดอยู่ชั่วคราว", "Item returns are temporarily closed",
        "ระบบคุยด้วยเสียง", "Voice chat",
        "ระบบคุยด้วยเสียงปิดอยู่", "Voice chat is switched off",
        "ระบบคุยด้วยเสียงปิดอยู่ (เปิดได้ในหน้าตั้งค่าเสียงคุย)", "Voice chat is off (turn it on in voice chat settings)",
        "ระบบคุยด้วยเสียงยังไม่พร้อม", "Voice chat is not ready yet",
        "ระบบฉายาปิดอยู่ตอนนี้", "Titles are turned off right now",
        "ระบบรายงานยังไม่พร้อม กรุณาลองใหม่ภายหลัง", "Reporting is not available yet. Please try again later",
        "ระบบสุ่มแจกบัตรพ้อย 100 (ไม่ล็อค)", "100-Point Card Draw (not locked)",
        "ระบบเติมผ่าน Apple ปิดอยู่", "App Store top-up is currently disabled.",
        "ระบบเสียงไม่พร้อม แตะไมค์เพื่อลองใหม่", "Voice chat unavailable - tap the mic to retry",
        "ระบบโหวตขัดข้อง ลองใหม่อีกครั้ง", "Voting is having a problem, please try again",
        "ระบบโหวตเปลี่ยนหัวกิลปิดอยู่", "Guild master voting is turned off",
        "ระบบใช้วัตถุดิบที่ไม่ผูกก่อนเสมอ - ถ้ามีวัตถุดิบที่ไม่ผูกพอ ของที่ได้จะไม่ผูก", "Unbound materials are always used first - with enough unbound materials, the result isn't bound",
        "ระบบใช้ให้เองครั้งละ 1 ชิ้น (ไม่ต้องกดใช้) หมดแล้วหายไป", "Used automatically, 1 piece each time (no button); gone when it runs out",
        "ระบบไม่ว่าง ลองใหม่อีกครั้ง", "System busy, please try again",
        "รับของไปแล้ว ส่งคืนไม่ได้", "Items already taken; cannot return",
        "รับทราบ ({0})", "OK ({0})",
        "รับไปแล้ว", "Already taken",
        "ราคาเกินเพดาน (สูงสุด 99,999,999,999 ต่อชิ้น)", "Price over the cap (max 99,999,999,999 each)",
        "รายการทดสอบ: ได้พ้อยล็อค {0:N0} (ไม่ใช่เงินจริง)", "Test purchase: {0:N0} Locked Points (not real money)",
        "รายการทดสอบครบโควตาวันนี้แล้ว (ไม่ใช่เงินจริง)", "Test purchase limit reached for today (not real money)",
        "รายการนี้ซื้อจากไอดีอื่น - ล็อกอินไอดีที่ใช้ซื้อแล้วระบบจะเติมให้", "This purchase was made on another account. Log in to that account to receive it.",
        "รายการนี้ถูกยกเลิก/คืนเงินแล้ว", "This purchase was cancelled or refunded.",
        "รายการนี้เติมเข้าไอดีแล้ว", "This purchase has already been credited.",
        "รายการนี้ไม่ใช่ของแอปนี้", "This purchase is not for this app.",
        "รายการรออนุมัติ (เช่น ขออนุญาตผู้ปกครอง) พอยต์จะเข้าเมื่ออนุมัติแล้ว", "Purchase awaiting approval (e.g. parental permission). Points will be added once approved",
        "รายการอ่านไม่ได้", "The purchase could not be read.",
        "รายคน", "Players",
        "รายงานข้อความ", "Report Message",
        "รายงานตัวเองไม่ได้", "You cannot report yourself",
        "รายงานผู้เล่น", "Report Player",
        "รายงานผู้เล่นคนนี้ไปแล้ว รอ 10 นาทีก่อนรายงานซ้ำ", "You already reported this player. Wait 10 minutes to report again",
        "รายงานอาการเกมปิดตัว", "Crash Report",
        "รายงานได้ไม่เกิน 10 ครั้งต่อชั่วโมง กรุณาลองใหม่ภายหลัง", "You can report at most 10 times per hour. Please try again later",
        "รายละเอียดเพิ่มเติม (ไม่บังคับ ไม่เกิน 200 ตัวอักษร)", "More details (optional, max 200 characters)",
        "รีA", "Reset A",
        "รีB", "Reset B",
        "รีD", "Reset D",
        "รีE", "Reset E",
        "รูปภาพปริศนา", "Unidentifiable Blueprint",
        "ร้านนี้ไม่ได้เปิดขาย / ไม่พบพ่อค้า", "This Shop isn't open / merchant not found",
        "ร้านยาด่วนปิดอยู่ตอนนี้", "Quick Potion Shop is closed right now",
        "ร้านยาด่วนยังเปิดอยู่ - เหลือ {0} นาที (ไม่เสียเงินซ้ำ)", "Quick Potion Shop still open - {0} min left (no extra charge)",
        "ร้านยาด่วนใช้ได้หลังปิดปรับปรุงเซิร์ฟรอบหน้า - ตอนนี้เลือกเดินไปซื้อก่อนนะ", "Quick Potion Shop opens after the next server maintenance - walk there to buy for now",
        "ร้านไม่ได้เปิดอยู่แล้ว - ยังไม่ออกจากเกม", "Your stall is no longer open - you stay in the game",
        "ลบตัวละคร", "Delete Character",
        "ลบตัวละคร {0} (Lv.{1}) ใช่หรือไม่?\nลบแล้วกู้คืนไม่ได้", "Delete character {0} (Lv.{1})?\nThis cannot be undone",
        "ลบตัวละครแล้ว", "Character deleted",
        "ลบตัวละครไม่สำเร็จ (ไม่พบตัวละครนี้ในบัญชี)", "Could not delete (character not found in this account)",
        "ลบบัญชี", "Delete Account",
        "ลบไอเทมแล้ว พ้อย {0:N0} {1} จะเข้ากระเป๋าภายในไม่กี่นาที", "Item removed. {0:N0} {1} will reach your balance within a few minutes",
        "ลองใหม่", "Retry",
        "ลากหัวแผงเพื่อย้าย  |  ปุ่ม − เพื่อย่อ", "Drag the header to move  |  − to minimize",
        "ล็อก {0} ช่อง x{1}", "{0}-slot lock x{1}",
        "ล็อก: {0}", "Locked: {0}",
        "ล็อกออปชันได้ต้องมีบัตรล็อกวางบนแท่น", "Locking options needs a lock card on the bench",
        "ล่าสุด", "Latest",
        "ล้มแล้ว", "Defeated",
        "ล้างค่าสถานะและสกิลทั้งหมด แล้วคืนแต้มให้ใหม่\n\n<color=#FF7A7A>ต้องใช้ไอเทมรีเซ็ตแบบเต็มกอง 1 ชิ้น</color>\nสกิลที่เรียนไว้ทั้งหมดจะหายไป และคืนเงินบางส่วน", "Clear all stats and skills and refund the points\n\n<color=#FF7A7A>Requires 1 full stack of reset item</color>\nAll learned skills will be removed and some Gold refunded",
        "วงล้อเลข 1-100 · ผู้ได้รางวัล", "Number Wheel 1-100 · Winners",
        "วัตถุดิบไม่พอ", "Not enough materials",
        "วัน{0}ที่ {1:dd/MM}/{2} · เวลา {3:HH:mm} - {4:HH:mm} น.", "{0} {1:dd/MM/yyyy} · {3:HH:mm} - {4:HH:mm}",
        "วันนี้คืนครบจำนวนครั้งที่กำหนดแล้ว ({0:N0} ครั้งต่อวัน)", "You've reached today's return limit ({0:N0} per day)",
        "วันนี้ไม่แสดงอีก", "Don't show again today",
        "วางบัตรล็อก", "Place Lock Card",
        "วางบัตรล็อกแล้ว - ตรวจช่องล็อก (★) แล้วกดสุ่มใหม่", "Lock card placed - check locked slots (★), then tap Reroll",
        "วาร์ป", "Warp",
        "วาร์ปหาเพื่อนไม่ได้: ค่าความเลวของคุณสูงเกินไป (ตอนนี้ {0})\nค่าจะฟื้นเอง +1 ทุก 20 นาทีที่ออนไลน์และไม่ตาย", "Cannot warp to friend: your PK penalty is too high (now {0})\nIt recovers +1 every 20 min while online and alive",
        "วาร์ปไปหาหัวปาร์ตี้แล้ว", "Warped to the Party leader",
        "วาร์ปไม่สำเร็จ", "Warp failed",
        "วิธีพูด", "Talk mode",
        "วิธีใช้: เปิดหน้าต่างเพื่อน แตะชื่อเพื่อนที่ออนไลน์ แล้วเลือก \"ไปหาเพื่อน\"", "How to use: open the Friend window, tap an online friend, then choose \"Go to Friend\"",
        "ศึกผู้รอดคนสุดท้าย", "Last Survivor",
        "ศึกยึดเครื่องควบคุม 3 จุดบนสมรภูมิ School War\n", "Capture 3 control points on the School War battlefield\n",
        "ศุกร์", "Friday",
        "สกิลของอาชีพเดิมหายทั้งหมด - แต้มสเตตัส/แต้มสกิลคืนให้ลงใหม่", "All old-class skills are removed - stat/skill points are refunded",
        "สกิลที่อาวุธในมือใช้ไม่ได้ จะเป็นสีเทา และบอทจะข้าม", "Skills your current weapon can't use are grayed out and Auto skips them",
        "สกิลยังติดคูลดาวน์", "Skill is on cooldown",
        "สงครามจบแล้ว", "War Is Over",
        "สถาบันของคุณชนะติดต่อกัน - รอบนี้สมัครไม่ได้", "Your school won in a row - can't register this round",
        "สถาบันของคุณเปิดกล่องนี้ไม่ได้", "Your School can't open this box",
        "สถาบันละไม่เกิน {0} คน", "Up to {0} per school",
        "สถิติ", "Stats",
        "สนามรบ", "Battlefield",
        "สมัคร", "Sign Up",
        "สมัคร School War แล้ว - รอเรียกเข้าสนาม", "Registered for School War - waiting to be called in",
        "สมัคร School War แล้ว - อยู่ในคิวลำดับที่ {0}", "Registered for School War - queue position {0}",
        "สมัคร School War ไม่ได้: {0}", "Can't register for School War: {0}",
        "สมัคร School War ไม่ได้: เลเวลไม่ถึง ต้อง Lv.{0} ขึ้นไป", "Can't register for School War: requires Lv.{0} or higher",
        "สมัครช่วงเปิดรับ {0} นาทีก่อนเริ่ม - ต้องออนไลน์อยู่ช่องเจ้าภาพตอนเริ่ม", "Sign up during the {0} minutes before the start - be online on the host channel when it starts",
        "สมัครสมาชิก", "Register",
        "สมัครแล้ว", "Signed Up",
        "สมาชิกคนนี้ออฟไลน์อยู่ โอนหัวหน้าไม่ได้", "This member is offline - can't pass leadership",
        "สมาชิกโหวตเปลี่ยนหัวกิลแล้ว เพราะหัวกิลเดิมไม่ออนเกิน 5 วัน", "Members voted in a new guild master because the old master was offline for over 5 days",
        "สร้อย Exp* 2 (2 ชั่วโมง)", "EXP x2 Necklace (2 Hours)",
        "สร้อย Exp*2 (5 ชั่วโมง)", "EXP x2 Necklace (5 Hours)",
        "สร้อย Exp*2 (7 ชั่วโมง)", "EXP x2 Necklace (7 Hours)",
        "สร้อยคอมังกรทอง", "Golden Dragon Necklace",
        "สร้อยคืนชีพ 15 วัน", "Revival Necklace 15 Days",
        "สร้อยคืนชีพ 3 วัน", "Revival Necklace 3 Days",
        "สร้อยคืนชีพ 7 วัน", "Revival Necklace 7 Days",
        "สร้างตัวละคร", "Create Character",
        "สร้างตัวละครของคุณ", "Create Your Character",
        "สร้างตัวละครไม่สำเร็จ", "Could not create character",
        "สลับ", "Swap",
        "สลับชุดอาวุธระหว่างใช้สกิลไม่ได้", "Can't swap weapon sets while using a skill",
        "สลับชุดอาวุธได้เฉพาะอาชีพ Extreme", "Only Extreme can swap weapon sets",
        "สลับเป็นบัตรล็อก {0} ช่อง", "Switch to {0}-Slot Lock Card",
        "สวมยันต์กันรีเซ็ตเลย", "Equip anti-reset charm",
        "สวมยันต์เพิ่มโอกาสเลย", "Equip success charm",
        "สวมแฟชั่นแล้ว", "Costume equipped",
        "สวมแล้ว \"{0}\" ที่ใส่อยู่ช่องเดียวกันจะถูกถอดเข้ากระเป๋า · ระบบจะถามยืนยันตีบวกอีกครั้ง", "Equipping moves \"{0}\" from the same slot to your bag · you'll be asked to confirm the upgrade again",
        "สวมใส่", "Wear",
        "สัตว์เลี้ยง", "Pets",
        "สัตว์เลี้ยงอิ่มแล้ว", "Your pet is already full",
        "สำเร็จแล้วจะกลับสู่หน้าเลือกตัวละคร", "When done, you return to character select",
        "สินค้า: {0}", "Product: {0}",
        "สินค้านี้ถูกถอนจากร้านแล้ว จึงเปิดไม่ได้ - กล่องยังอยู่ในกระเป๋า", "This product was removed from the Shop, so it can't be opened - the box stays in your Inventory",
        "สินค้านี้ไม่ได้เปิดให้คืน ณ เวลาที่ซื้อ", "This product wasn't returnable at the time of purchase",
        "สุ่ม", "Random",
        "สุ่มออปชันใหม่ · ล็อกไว้ {0} ช่อง", "Re-roll options · {0} slot(s) locked",
        "สุ่มออปชันใหม่ทั้งหมด", "Re-roll All Options",
        "สุ่มเลย", "Roll",
        "สุ่มแบ่งกลุ่มละประมาณ {0} คน แต่ละกลุ่มสู้ในสนามของตัวเอง ตีได้ทุกคน รอบละ {1} นาที", "Random groups of about {0}, each in its own arena, everyone can hit everyone, {1} min per round",
        "สุ่มแล้ว \"{0}\" จะกลายเป็นผูกติดตัวทันที แม้กดทิ้งผล (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้ ขาย NPC ได้)", "Once rolled, \"{0}\" becomes Bound at once, even if you discard (no trade, stall, consignment or mail; NPC sale OK)",
        "สูงขึ้น", "Higher",
        "สู้!", "FIGHT!",
        "สแปม/โฆษณา", "Spam/Advertising",
        "ส่งรายงาน", "Send Report",
        "ส่งรายงานแล้ว ทีมงานจะตรวจสอบภายใน 24 ชม.", "Report sent. Our staff will review it within 24 hours.",
        "ส่งรายงานไม่สำเร็จ", "Could not send report",
        "หน้าต่าง {0}", "Window {0}",
        "หมด", "Out",
        "หมดทีละขวด ไม่หายพร้อมกัน", "Bottles expire one at a time, not all together",
        "หมดอายุ {0} ({1}) - รับก่อน ไม่งั้นของหายถาวร", "Expires {0} ({1}) - claim before then or the items are lost forever",
        "หมดอายุ {0} (อีก {1} ชม.)", "Expires {0} ({1} h left)",
        "หมดอายุ {0} (อีก {1} วัน)", "Expires {0} ({1} days left)",
        "หมดอายุแล้ว", "Expired",
        "หมดเวลา: ท็อป 20% ของกลุ่มผ่าน ที่เหลือตกรอบ · เหลือ 10 คน = รอบชิง คะแนนสูงสุดเป็นแชมป์", "Time up: each group's top 20% advance, the rest are out · 10 left = the Final, highest score is champion",
        "หมวกอะโดนิเชียส (7 วัน)", "Adonicious Hat (7 Days)",
        "หมุนจอไม่ได้: มี \"{0}\" บังจออยู่ (แคปข้อความนี้แจ้งแอดมินได้เลย)", "Cannot rotate the view: \"{0}\" is covering the screen (screenshot this line for the admins)",
        "หลบหลีก % (ของสวม)", "Evasion % (gear)",
        "หลอดเลือด/เลเวล", "HP Bars / Level",
        "หลุดการเชื่อมต่อจากเซิร์ฟเวอร์ กรุณาลองใหม่อีกครั้ง", "Disconnected from the server. Please try again",
        "หัวกิล {0}", "Club Master {0}",
        "หัวกิล {0} · หัวกิลยังออนอยู่", "Club Master {0} · still playing",
        "หัวกิล {0} · ไม่ออน {1} วัน", "Club Master {0} · offline {1} day(s)",
        "หัวกิลต้องไม่ออนครบ 5 วันก่อน จึงจะโหวตได้", "Voting opens once the guild master has been offline for 5 days",
        "หัวกิลยังออนอยู่ โหวตไม่ได้", "The guild master is still active, voting is closed",
        "หัวกิลเพิ่งเปลี่ยนไปแล้ว", "The guild master has just changed",
        "หัวกิลโหวตไม่ได้", "The guild master cannot vote",
        "หัวกิลไม่ออนครบ {0} วัน สมาชิกโหวตเลือกหัวกิลใหม่ได้ ครบ {1} เสียงเปลี่ยนทันที", "If the Club Master is offline {0} days, members can vote for a new master. {1} votes changes it at once",
        "หัวตี้ไม่ตอบรับภายในเวลา", "The Party leader did not answer in time",
        "หาประตูไปร้านยาไม่เจอ", "Can't find a gate to the potion shop",
        "หิน", "Stone",
        "หิน \"{0}\"", "stone \"{0}\"",
        "หิน/ยันต์ที่ซื้อด้วยพ้อยเติมเงินไม่ผูก ใช้แล้วของไม่ผูก", "Stones/charms bought with Points are unbound and keep the item unbound",
        "หินหาย ระดับคงเดิม {0}%", "stone lost, level kept {0}%",
        "ห่ออยู่  →  แกะออก", "Wrapped  →  Unwrapped",
        "ห้องเสียงนี้เข้าไม่ได้ชั่วคราว แตะไมค์เพื่อลองใหม่", "This voice room is temporarily unavailable - tap the mic to retry",
        "ห้ามดวลในพื้นที่สงครามคลับ", "Duels are not allowed in Club War areas",
        "อ. พฤ. ศ. อา. 20:00", "Tue Thu Fri Sun 20:00",
        "อยู่กิลยังไม่ครบ 3 วัน", "In the club less than 3 days",
        "อยู่ห่างจาก {0} เกินไป", "You are too far from {0}",
        "อยู่ในคุก ใช้ไอเทมไม่ได้", "You are in prison - items cannot be used",
        "อยู่ในดันเจี้ยนของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้ผ่านถึงด่านของบอส", "In a party dungeon · boss spawns when the party reaches its stage",
        "อยู่ในสงครามข้ามเซิร์ฟ คืนไอเทมไม่ได้", "You're in the cross-server war - can't return items here",
        "อยู่ในแผนที่สงคราม คืนไอเทมไม่ได้", "You're on a war map - can't return items here",
        "อยู่ไกลตู้จดหมาย", "Too far from the mailbox",
        "ออก (ตกรอบ)", "Leave (Eliminated)",
        "ออก = ตกรอบ", "Leaving = eliminated",
        "ออก = ตกรอบ กลับเข้าแข่งต่อไม่ได้", "Leaving = eliminated; you can't rejoin",
        "ออกจากคลับ", "Leave Club",
        "ออกจากคลับ {0}?\nออกแล้วจะเข้าคลับใหม่ได้อีกครั้งหลัง {1} ชั่วโมง", "Leave Club {0}?\nYou can join a new Club again after {1} hours",
        "ออกจากพันธมิตร", "Leave Alliance",
        "ออกจากพันธมิตร?", "Leave the alliance?",
        "ออกจากสงคราม", "Leave War",
        "ออกระหว่างแข่ง คะแนน/สิทธิ์รางวัลของรอบนี้อาจหายไป", "Leaving mid-match may lose your score/reward for this round",
        "ออกเกมไม่สำเร็จ ลองใหม่อีกครั้ง", "Could not leave the game. Please try again",
        "ออกแล้วกลับเข้ารอบนี้ไม่ได้ และจะไม่ได้รับไอเทมรางวัลตอนจบ\nยืนยันออกจากไฟฟ้าข้ามเซิร์ฟ?", "You can't rejoin this round and won't get the end-of-war reward items.\nLeave the Cross-Server War?",
        "ออนไลน์", "Online",
        "ออปชันเดิม → ผลสุ่มใหม่", "Old options → New roll",
        "ออปชันเดิมจะถูกแทนถาวร · ถ้าไม่ชอบ กด \"ทิ้งผล\" เพื่อคงของเดิม", "Old options are replaced for good · not happy? Tap \"Discard\" to keep the old ones",
        "ออร่ามังกร", "Dragon Aura",
        "ออโต้", "Auto",
        "อังคาร", "Tuesday",
        "อัตโนมัติ (ขวดแรงสุดในกระเป๋า)", "Automatic (strongest Potion in bag)",
        "อัตโนมัติ (ดีที่สุด)", "Auto (best)",
        "อันดับ", "Rankings",
        "อันดับ  ชื่อ@เซิร์ฟ  ฆ่า/ตาย  ดาเมจ", "Rank  Name@Server  K/D  Damage",
        "อันดับ 1 แล้ว", "Already rank 1",
        "อันดับ {0}", "Rank {0}",
        "อันดับ {0}/{1} · {2} คะแนน", "Rank {0}/{1} · {2} pts",
        "อันดับของฉัน", "My ranks",
        "อันดับฆ่า", "Kills",
        "อัปเดต", "Update",
        "อัปเดตทุก 10 นาที", "Updated every 10 min",
        "อัพสกิล {0} แต้ม\n{1}\nเมื่อยืนยันแล้วถอนคืนไม่ได้ ต้องการยืนยันไหม?", "Spend {0} skill points\n{1}\nThis can't be undone once confirmed. Confirm?",
        "อัพเกรดอาวุธ", "Weapon Renewal",
        "อาจกลับเข้ารอบเดิมไม่ได้", "You may not be able to rejoin this round",
        "อาชีพ", "Class",
        "อาชีพของคุณเปิดกล่องนี้ไม่ได้", "Your class can't open this box",
        "อาชีพฉัน", "My class",
        "อาชีพนี้ใช้บัตรเปลี่ยนอาชีพไม่ได้", "This class can't use the Class Change Card",
        "อาชีพปัจจุบัน: {0} - เลือกอาชีพใหม่ (เพศเดียวกัน)", "Current class: {0} - pick a new class (same gender)",
        "อาชีพเอ็กตรีมเปลี่ยนอาชีพไม่ได้ (ทั้งเปลี่ยนเข้าและเปลี่ยนออก)", "Extreme can't change class (neither to nor from)",
        "อาทิตย์", "Sunday",
        "อาวุธ (ปิดขายอาวุธไว้)", "Weapons (weapon selling off)",
        "อาวุธชุด 2", "Weapon Set 2",
        "อาวุธทุกสาย (ปิด = บอทไม่ขายอาวุธ, ตีบวก/ออปชันที่ตั้งไว้ไม่ขายเสมอ)", "All weapon types (off = Auto never sells weapons; your set upgrade/option rules are always kept)",
        "อาวุธไม่ตรงกับสกิล", "Weapon doesn't match the skill",
        "อาหารกระป๋อง (กลาง)", "Canned Food (Medium)",
        "อาหารกระป๋อง (เล็ก)", "Canned Food (Small)",
        "อาหารกระป๋อง (ใหญ่)", "Canned Food (Large)",
        "อิโมจิ", "Emoji",
        "อีก {0} {1} ถึงท็อป 10", "{0} more {1} to reach the top 10",
        "อีก {0} {1} ถึงอันดับ {2}", "{0} more {1} to reach rank {2}",
        "อีก {0} ขวดรอต่อคิว ขวดละ {1} ชม.", "{0} more bottle(s) queued, {1} h each",
        "อีก {0} ขวดรอต่อคิว ขวดละ {1} วัน", "{0} more bottle(s) queued, {1} days each",
        "อื่น ๆ", "Other",
        "อื่นๆ", "Others",
        "อเซอร่า", "Azera",
        "ฮีล·ชุบ", "Heal·Revive",
        "เกมยังไม่ได้รับสิทธิ์ใช้ไมค์ - เปิดสิทธิ์ไมค์ให้เกมในการตั้งค่าเครื่องก่อน", "The game has no microphone permission - allow it in your device settings first",
        "เกินกำหนดคืนแล้ว", "The return period has passed",
        "เกินกำหนดคืนแล้ว (คืนได้ภายใน {0} หลังซื้อ)", "The return period has passed (returns allowed within {0} of purchase)",
        "เก็บของ", "Pick Up",
        "เก็บผลปรับเรท", "Keep Re-roll Result",
        "เข้าประตูไม่ได้ - ยกเลิกการไปร้านยา", "Can't enter the gate - trip to potion shop canceled",
        "เข้าสู่ระบบไม่สำเร็จ", "Login Failed",
        "เข้าเกมก่อนแล้วค่อยซื้อพอยต์", "Enter the game first, then buy Points",
        "เข้าเกมไม่สำเร็จ", "Could Not Enter Game",
        "เครื่องกระตุก", "Game Is Lagging",
        "เครื่องอ่อน/สงคราม", "Weak device/War",
        "เงิน +{0:N0}", "Gold +{0:N0}",
        "เงินติดตัวไม่พอ", "Not enough money",
        "เงินในคลังสโมสรไม่พอ", "Not enough money in the Club Locker",
        "เงินไม่พอ - ขาดอีก {0:N0}", "Not enough money - short {0:N0}",
        "เงินไม่พอ - ร้านยาด่วนต้องใช้ {0:N0}", "Not enough money - Quick Potion Shop costs {0:N0}",
        "เงินไม่พอจ่ายค่าธรรมเนียม", "Not enough money for the fee",
        "เงื่อนไข: เลเวล {0} ขึ้นไป | สถาบันละไม่เกิน {1} คน\n", "Requires: Lv.{0}+ | Up to {1} per School\n",
        "เฉพาะช่วงสงคราม", "War Only",
        "เฉพาะหัวหน้าปาร์ตี้เท่านั้นที่ทำได้", "Only the Party leader can do this",
        "เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้\nตรวจสอบอินเทอร์เน็ตแล้วลองใหม่ หรือเล่นต่อด้วยข้อมูลในเครื่อง", "Can't reach the update server\nCheck your internet and retry, or keep playing with local data",
        "เชื่อมต่อเซิร์ฟเวอร์เกมไม่สำเร็จ (ไม่มีการตอบกลับ) กรุณาลองใหม่อีกครั้ง", "Could not connect to the game server (no response). Please try again",
        "เชื่อมต่อเซิร์ฟเวอร์ไม่สำเร็จ กรุณาตรวจสอบอินเทอร์เน็ตแล้วลองใหม่", "Could not connect to the server. Check your internet and try again",
        "เชื่อมต่อเสียงไม่สำเร็จ: {0}", "Voice connection failed: {0}",
        "เชื่อมต่อไม่สำเร็จ", "Connection Failed",
        "เซิร์ฟ {0}", "Server {0}",
        "เซิร์ฟเวอร์ขัดข้อง กรุณาลองใหม่อีกครั้ง", "Server error. Please try again",
        "เซิร์ฟเวอร์ตรวจพบตัวเกมที่ถูกดัดแปลง", "The server detected a modified game client",
        "เซิร์ฟเวอร์ตอบการสร้างตัวละครผิดรูปแบบ กรุณาลองใหม่", "The server sent a bad reply to character creation. Please try again",
        "เซิร์ฟเวอร์ตอบการเข้าเกมผิดรูปแบบ กรุณาลองใหม่อีกครั้ง", "The server sent a bad reply when entering the game. Please try again",
        "เซิร์ฟเวอร์ไม่ตอบ", "Server not responding",
        "เซิร์ฟเวอร์ไม่ตอบกลับ กรุณาลองใหม่อีกครั้ง", "The server didn't respond. Please try again.",
        "เซิร์ฟเวอร์ไม่ตอบการผลิต กรุณาลองใหม่อีกครั้ง", "Server didn't respond to crafting. Please try again",
        "เซิร์ฟเวอร์ไม่ตอบการเข้าสู่ระบบ กรุณาลองใหม่อีกครั้ง", "The server did not answer the login. Please try again",
        "เซิร์ฟเวอร์ไม่ตอบการเข้าเกม กรุณากดเข้าเกมอีกครั้ง", "The server did not answer. Please tap Enter Game again",
        "เซิร์ฟเวอร์ไม่ตอบสนอง กรุณาลองใหม่อีกครั้ง", "The server is not responding. Please try again",
        "เซิร์ฟเวอร์ไม่ส่งรายการเซิร์ฟเวอร์มา กรุณาลองใหม่อีกครั้ง", "The server did not send the server list. Please try again",
        "เซิร์ฟเวอร์ไม่อนุญาตให้เข้าเกมด้วยตัวละครนี้", "The server does not allow this character to enter the game",
        "เซ็ต{0}", "Set {0}",
        "เดิน/วิ่ง/ขี่", "Walk / Run / Ride",
        "เดินไปซื้อออโต้\n(ฟรี)", "Auto-Walk to Buy\n(Free)",
        "เดินไปร้านยาไม่ได้ตอนนี้", "Can't walk to the potion shop right now",
        "เดิม:", "Old:",
        "เดี่ยว", "Solo",
        "เดี่ยว/ปาร์ตี้", "Solo/Party",
        "เติม/ช็อป/กิจกรรม", "Top-up / Shop / Event",
        "เติมยาออโต้ (สงคราม)", "Auto Potion (War)",
        "เติมยาออโต้ (สงคราม): ปิด", "Auto Potion (War): Off",
        "เติมยาออโต้ (สงคราม): เปิด", "Auto Potion (War): On",
        "เติมยาออโต้: {0}", "Auto Potion: {0}",
        "เติมยาออโต้: ยา{0}ที่เลือกไว้หมด ใช้ขวดอื่นในกระเป๋าแทน", "Auto Potion: chosen {0} potion ran out, using another from Inventory",
        "เติมยาออโต้: ไม่มียา{0}ในกระเป๋า", "Auto Potion: no {0} potions in Inventory",
        "เติมสำเร็จ {0:N0} พอยต์", "Top-up complete: {0:N0} Points",
        "เติมสำเร็จ {0:N0} พอยต์ + โบนัส {1:N0}", "Top-up complete: {0:N0} Points + Bonus {1:N0}",
        "เติมสำเร็จ! พ้อยจริง +{0:N0}", "Top-up successful! Points +{0:N0}",
        "เนื้อหาไม่เหมาะสม", "Inappropriate content",
        "เปลี่ยนกลับได้ทุกเมื่อที่ ตั้งค่า > จอภาพ", "You can change back any time in Settings > Display",
        "เปลี่ยนฉายาไม่สำเร็จ (ไม่มีฉายานี้หรือยังใช้ไม่ได้)", "Title change failed (you don't have this title or can't use it yet)",
        "เปลี่ยนหัวกิลแล้ว", "The guild master has been changed",
        "เปลี่ยนอาชีพ", "Change Class",
        "เปลี่ยนอาชีพได้เฉพาะในเขตปลอดภัย (ศูนย์การศึกษา หรือ ตลาดปลอดภาษี)", "Class change only in safe zones (Education Center or Duty-Free Market)",
        "เปลี่ยนอาชีพไม่สำเร็จ", "Class change failed",
        "เปลี่ยนอาชีพไม่ได้ระหว่างเทรด เปิดร้าน ดวล หรือขี่พาหนะ", "Can't change class while trading, running a stall, dueling or riding",
        "เปลี่ยนเป็นอาชีพ {0} แล้ว", "Class changed to {0}",
        "เปลี่ยนได้เฉพาะอาชีพเพศเดียวกันที่มีในเกม", "Can only change to an available class of the same gender",
        "เปิด PK - ฆ่าได้ทุกคน", "PK On - attack everyone",
        "เปิด PK - ห้ามตีคนในกิล", "PK On - spare Club members",
        "เปิด PK - ห้ามตีทั้งคนในกิลและสถาบันเดียวกัน", "PK On - spare Club and same School",
        "เปิด PK - ห้ามตีสถาบันเดียวกัน", "PK On - spare same School",
        "เปิด/ปิดที่ปุ่ม PK บนหน้าจอ (โผล่เฉพาะแมพที่เป็นเขต PK) หรือปุ่มขวามือนี้\n· เขต PK มี 95 แมพจาก 189 แมพ โรงเรียน/เมืองเป็นเขตปลอดภัย ตีกันไม่ได้\n· ตีคนปาร์ตี้เดียวกันไม่ได้ และตีคนเลเวลต่ำกว่า 20 ไม่ได้\n· ช่วง PK เสรีหรือชาแนล PK คนละสำนักตีได้เลย ไม่ต้องเปิดโหมด\n· เพิ่งเข้าเกม เปลี่ยนแมพ หรือเพิ่งฟื้น ปลอดภัย 10 วินาที ตีกันไม่ได้\n· เปลี่ยนแมพหรือตาย โหมด PK ปิดเองทุกครั้ง ต้องกดเปิดใหม่", "Turn it on/off with the PK button on screen (shown only on PK-zone maps) or the button on the right\n· 95 of 189 maps are PK zones; schools/towns are safe zones with no fighting\n· You can't attack your own Party or players below Lv.20\n· During Free PK or on a PK Channel, rival schools can attack without PK mode\n· After logging in, changing map or reviving you are safe for 10 s and can't be attacked\n· PK mode turns off on every map change or death - turn it on again",
        "เปิดกล่องพลาด ไม่ได้รับของ - กล่องถูกใช้ไปแล้ว", "Box opening failed, no items received - the box was used up",
        "เปิดคลังสโมสรได้ที่ NPC คลังสโมสร", "Open the Club Locker at the Club Locker NPC",
        "เปิดรับสมัคร · เริ่มใน {0} · สมัครแล้ว {1} คน", "Sign-up open · starts in {0} · {1} signed up",
        "เปิดรับสมัครที่ช่อง {0} · เริ่มใน {1}", "Sign-up open on channel {0} · starts in {1}",
        "เปิดร้านค้าอยู่ โจมตีไม่ได้", "Can't attack while your shop is open",
        "เปิดร้านยาด่วน จ่าย {0:N0} - ใช้ได้อีก {1} นาที", "Quick Potion Shop opened, paid {0:N0} - usable for {1} more min",
        "เปิดร้านยาทันที\nเสียเงิน {0:N0}", "Open Shop Now\nCost {0:N0}",
        "เปิดร้านยาทันที ({0:N0})\nใช้ได้หลังปิดปรับปรุงรอบหน้า", "Open Shop Now ({0:N0})\nAvailable after next maintenance",
        "เปิดสมัคร {0} นาทีก่อนเริ่ม", "Sign-up opens {0} min before start",
        "เปิดเฉพาะช่วงสงคราม", "War time only",
        "เปิดเติมยาออโต้", "Enable Auto Potion",
        "เปิดเสียง", "Unmute",
        "เปิดโดย {0} · {1} · หมุนแล้ว {2} ครั้ง (เหลือ {3} เลข) · ผู้ได้รางวัลรวม {4} คน · แจก {5:N0} พ้อย", "Opened by {0} · {1} · {2} spins ({3} numbers left) · {4} winners · {5:N0} Points given",
        "เปิดโหวตแล้ว เลือกคนที่จะเป็นหัวกิลใหม่", "Voting is open. Choose the new Club Master",
        "เป็นอาชีพนี้อยู่แล้ว", "Already this class",
        "เป็นแฟชั่นถาวรจากยอดสะสม", "permanent top-up fashion",
        "เป้าหมาย: ท็อป 10", "Goal: top 10",
        "เป้าหมาย: อันดับ {0}", "Goal: rank {0}",
        "เพราะ {0} ที่ใช้เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)", "Because the {0} used is Bound (bought with Locked Points, or from giveaways/events)",
        "เพราะ {0} เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)", "Because {0} is Bound (bought with Locked Points or from giveaways/events)",
        "เพราะวัตถุดิบ {0} ที่ต้องใช้เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)", "Because material {0} is Bound (bought with Locked Points, or from giveaways/events)",
        "เพิ่มระดับโจมตีให้อาวุธมือขวาที่ถืออยู่ 1 ระดับ", "Raises the attack grade of your right-hand weapon by 1",
        "เพื่อนอยู่ชาแนล {0} - กำลังย้ายไปชาแนล {0} แล้ววาปหาเพื่อนให้อัตโนมัติ", "Your friend is on Channel {0} - moving to Channel {0}, then warping to them automatically",
        "เมล", "Mail",
        "เริ่มดาวน์โหลด", "Download",
        "เริ่มตีก่อน -1 แต้ม ฆ่าได้ -9 แต้ม (สูงสุด 0 ต่ำสุด -3000) · แต้มติดลบคืนเอง +1 ทุก 20 นาที\n· พอเริ่มตี ทั้งคู่ติดสถานะศัตรูกัน 60 วินาที ตีกันได้โดยไม่เสียแต้มเพิ่ม ตาย/เปลี่ยนแมพล้างสถานะ\n· แต้มติดลบแล้วตายจะเสีย EXP หนักขึ้นตามขั้น: -1..-20 = 120%, -21..-80 = 140%, -81..-160 = 180%, -161..-300 = 240%, ต่ำกว่านั้น 350%\n· ต่ำกว่า -20 = เป็นผู้ร้าย ชื่อเปลี่ยนสีให้ทุกคนเห็น (Bad/Killer/Crazy/Mad) ตายบนแมพที่ของหล่นได้จะทำของที่สวมอยู่หล่น 1-3 ชิ้น โอกาส 20-50% ตามขั้น (ช่วง PK เสรีบวกอีก 5%)\n· คนสะอาดถูกผู้เล่นฆ่าไม่เสีย EXP · ฆ่าผู้ร้ายไม่ถูกหักแต้ม แถมได้แต้ม Living\n· ฆ่าคนละสำนักช่วง PK เสรี, ในชาแนล PK, ในศึกตามตาราง และช่วง Bright Event ไม่ถูกหักแต้มเลย", "Attacking first -1 point, a kill -9 points (max 0, min -3000) · negative points recover +1 every 20 min\n· Once a fight starts, both players are hostile for 60 s and can fight without losing more points; death or a map change clears it\n· Dying with negative points costs more EXP by tier: -1..-20 = 120%, -21..-80 = 140%, -81..-160 = 180%, -161..-300 = 240%, lower 350%\n· Below -20 you are an outlaw and your name changes colour for everyone (Bad/Killer/Crazy/Mad). Dying on a map with drops makes you drop 1-3 worn items, 20-50% chance by tier (+5% during Free PK)\n· Clean players killed by a player lose no EXP · killing an outlaw costs no points and gives Living points\n· Killing rival schools during Free PK, on a PK Channel, in scheduled wars and during Bright Event costs no points",
        "เริ่มเดินเควส - ยกเลิกการไปร้านยา", "Quest auto-walk started - trip to potion shop canceled",
        "เริ่มใน {0}", "Starts in {0}",
        "เริ่มในอีก {0} นาที | ศึกยาว {1} นาที\n", "Starts in {0} min | Lasts {1} min\n",
        "เรียงฆ่า", "By Kills",
        "เรียงดาเมจ", "By Damage",
        "เรียนแล้ว {0}", "Learned {0}",
        "เรื่องนี้", "this",
        "เลือก", "Select",
        "เลือกคืนแต้มครบ {0} แต้มแล้ว", "You have already picked all {0} points to refund",
        "เลือกช่องล็อกเพิ่ม", "Pick More Slots",
        "เลือกบัพ 1 อย่าง - ลงให้ตัวเองและทุกคนในปาร์ตี้ที่อยู่แมพเดียวกัน (Lv9)", "Pick one buff - it lands on you and every party member on this map (Lv9)",
        "เลือกวิธีซื้อยา (บอทหยุดก่อน ซื้อเสร็จกดเปิดบอทเอง)", "How to buy potions? (bot pauses; turn it back on after buying)",
        "เลือกสินค้าที่จะซื้อก่อน", "Pick an item to buy first",
        "เลือกสูตรที่จะผลิตก่อน", "Pick a recipe to craft first",
        "เลือกอาชีพใหม่ก่อน", "Pick a new class first",
        "เลือกเซิร์ฟเวอร์ไม่ถูกต้อง กรุณาเลือกใหม่", "Invalid server selection. Please choose again",
        "เลือกเป้า", "Target",
        "เลือกเป้าหมายก่อนใช้สกิล (ปิดการหาเป้าอัตโนมัติไว้ในตั้งค่า)", "Select a target before using the skill (auto-targeting is off in Settings)",
        "เลือกเหตุผล", "Choose a reason",
        "เลือกเหตุผล (กด 1 ข้อ)", "Choose a reason (pick 1)",
        "เลือกไอเทมที่จะขายก่อน", "Pick an item to sell first",
        "เลือกไอเทมที่จะซื้อคืนก่อน", "Pick an item to buy back first",
        "เลือด (HP)", "HP",
        "เลือด {0}% · ฟื้น {1}/วิ · รวม {2}", "HP {0}% · Regen {1}/s · Total {2}",
        "เลเวล", "Level",
        "เลเวล {0} ขึ้นไป · จัดที่ช่อง {1}", "Lv.{0}+ · held on channel {1}",
        "เลเวล {0} ขึ้นไป · จัดที่ช่อง {1} (ตอนนี้คุณอยู่ช่อง {2})", "Lv.{0}+ · held on channel {1} (you're on channel {2})",
        "เลเวลของตัวละครน้อยเกินไป", "Character level too low",
        "เลเวลเกินกำหนด - กล่องนี้เปิดได้ถึง Lv.{0}", "Level too high - this box opens up to Lv.{0}",
        "เลเวลไม่ถึง - กล่องนี้ต้อง Lv.{0} ขึ้นไป", "Level too low - this box needs Lv.{0}+",
        "เลเวลไม่ถึง ต้อง Lv.{0} ขึ้นไป", "Level too low - Lv.{0}+ required",
        "เลเวลไม่ถึง ต้องเลเวล {0}", "Level too low - needs level {0}",
        "เลเวลไม่อยู่ในช่วงที่เข้าได้ (ต้อง Lv.{0}-{1})", "Your level is out of range (Lv.{0}-{1} only)",
        "เล่นต่อ", "Continue",
        "เวลาบัตร VIP วันนี้เหลือ {0} จาก {1} ชม.", "VIP pass time today: {0} left of {1} h",
        "เวลาวันนี้ของบัตร VIP หมดแล้ว - รีเซ็ตเวลา 00:00 น.", "Your VIP passes' time for today is used up - resets at 00:00 Thai time",
        "เวลาในดันวันละ {0} ชม. ต่อบัตร 1 ใบ รีเซ็ต 00:00 น.", "{0} h per day inside per pass, resets at 00:00",
        "เวอร์ชันล่าสุดของเซิร์ฟเวอร์  <b>{0}</b>\n\n", "Latest server version  <b>{0}</b>\n\n",
        "เวอร์ชันในเครื่องของคุณ  <b>{0}</b>\n", "Your version  <b>{0}</b>\n",
        "เสมอ", "Draw",
        "เสา{0}: {1} ({2}%)", "Pillar {0}: {1} ({2}%)",
        "เสาร์", "Saturday",
        "เสียงของคุณ", "Your vote",
        "เสือดำ", "Black Panther",
        "เหตุผล: {0}", "Reason: {0}",
        "เหตุผล: ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/รางวัล", "Reason: bought with Locked Points, or from a gift/reward",
        "เหตุผล: ตีบวก ปรับเรท หรือผลิตด้วยหิน/ยันต์/วัตถุดิบที่ผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือของแจก)", "Reason: upgraded, re-rolled or crafted with Bound stones/charms/materials (bought with Locked Points or free gifts)",
        "เหตุผล: เป็นของเริ่มต้นตัวละคร", "Reason: starter item of the character",
        "เหตุผล: ได้จากไอเทมมอลล์ด้วยพ้อยล็อค/ของแจก/รางวัล หรือใช้ของผูกติดตัวกับชิ้นนี้", "Reason: from the Item Mall with Locked Points, a gift or reward, or a Bound item was used on it",
        "เหรียญ PvP / Twin", "PvP / Twin Coins",
        "เหรียญ Twin", "Twin Coin",
        "เหลือ {0}", "{0} left",
        "เหลือ {0} ชม.", "{0}h left",
        "เหลือ {0} วัน", "{0}d left",
        "เหลืออีก {0} วินาที", "{0} sec left",
        "เหลือเวลาคืนได้อีก {0}", "Time left to return: {0}",
        "เอ็กตรีม", "Extreme",
        "แกะ", "Unwrap",
        "แกะของขวัญ", "Unwrap Gift",
        "แกะห่อแล้วจะห่อกลับไม่ได้ ถ้าไม่มีกระดาษห่อใบใหม่", "Once unwrapped, it can't be rewrapped without new wrapping paper",
        "แคปซูล EXP", "EXP capsules",
        "แจ้งเตือน", "Notice",
        "แก้ไข", "Edit",
        "แชทด่วน", "Quick Chat",
        "แชมป์ {0}! คะแนน {1}", "{0} Champion! Score {1}",
        "แชร์ได้ครั้งละไม่เกิน {0} ชิ้นต่อข้อความ", "You can share at most {0} items per message",
        "แตะ/คลิกพื้นเพื่อเดิน (ปิด = ใช้แค่ปุ่มบังคับทิศทาง)", "Tap/click the ground to move (off = joystick/direction keys only)",
        "แตะชื่อเพื่อนที่ออนไลน์ แล้วเลือก \"ไปหาเพื่อน\"", "Tap an online friend's name, then choose \"Go to friend\"",
        "แตะช่องเพื่อเลือก แตะซ้ำเพื่อล้าง\n", "Tap a slot to choose, tap again to clear\n",
        "แตะตัวผู้เล่นคนอื่นบนจอ แล้วเลือก \"ท้าดวล\" ในเมนูที่เด้งขึ้น (มี \"ดวลปาร์ตี้\" กับ \"ดวลสโมสร\" ด้วย)\n· ดวลได้บนแมพสนามประลอง 120 จาก 189 แมพ ห้ามในเขตปลอดภัย ห้องคอม Club War และสนาม CDM\n· ขี่พาหนะอยู่ หรืออยู่ปาร์ตี้เดียวกัน ท้าไม่ได้ · ปิดรับคำท้าได้ที่หน้าตั้งค่า\n· นับถอยหลังแล้วสู้ในวงรัศมี 140 ก้าว ออกนอกวงถือว่าแพ้ · ยอมแพ้เองได้ · ครบ 30 นาทีถือว่าเสมอ\n· แพ้ไม่ใช่ตายจริง ไม่เสีย EXP ไม่ทำของหล่น จบแล้วเลือดเต็มทั้งคู่ ลุกเองใน 2.5 วินาที\n· คู่เดิมดวลติดกันได้ 3 ครั้ง เว้น 20 วินาทีต่อครั้ง ครบแล้วพัก 5 นาที\n· ดวลปาร์ตี้ที่เป็นคนละสำนักล้วน ฝ่ายละ 4 คนขึ้นไป = ศึกสำนัก มีกระดานคะแนนขึ้นให้ดู", "Tap another player on screen and choose \"Duel\" in the pop-up menu (\"Party Duel\" and \"Club Duel\" are there too)\n· Duels work on 120 of 189 sparring maps; not in safe zones, Club War computer rooms or the CDM arena\n· You can't challenge while riding or when in the same Party · you can refuse challenges in Settings\n· After a countdown, fight inside a 140-step circle; leaving it is a loss · you can surrender · 30 min = draw\n· Losing is not a real death: no EXP loss, no drops, both get full HP and stand up in 2.5 s\n· The same pair can duel 3 times in a row, 20 s apart, then a 5-minute break\n· A Party Duel of rival schools only, 4+ per side = School Battle with a scoreboard",
        "แตะรูปเพื่อดูรายละเอียดไอเทม", "Tap an icon to see item details",
        "แตะออปชันที่จะล็อก {0} ช่อง (★) แล้วกดสุ่มใหม่", "Tap {0} option(s) to lock (★), then tap Reroll",
        "แตะออปชันที่จะล็อกให้ครบ {0} ช่อง แล้วกดสุ่มใหม่", "Tap options to lock all {0} slot(s), then tap Reroll",
        "แตะอีกครั้งเพื่อยืนยันรับชิ้นนี้", "Tap again to confirm this pick",
        "แตะเปิด/ปิดไมค์", "Tap mic on/off",
        "แตะเลือกเป้าหมายก่อน (ปิด \"ใช้ล็อคหัว\" ไว้ในตั้งค่า)", "Tap a target first (\"Use head lock\" is off in Settings)",
        "แตะแพ็กเกจเพื่อชำระผ่าน App Store พอยต์เข้ากระเป๋าทันทีหลังชำระ", "Tap a package to pay via App Store. Points are added right after payment.",
        "แตะไอเทมเพื่อดูรายละเอียด", "Tap an item for details",
        "แต้มสกิล +{0}", "Skill Points +{0}",
        "แต้มสถานะหมดแล้ว", "No stat points left",
        "แต้มสเตตัส +{0}", "Stat Points +{0}",
        "แถบบัฟ", "Buff Bar",
        "แถบเป้าหมาย", "Target Bar",
        "แนบเงินได้สูงสุด {0:N0}", "You can attach at most {0:N0} gold",
        "แนะนำปรับกราฟิกเป็น \"ต่ำสุด\"", "Switch graphics to \"Lowest\"?",
        "แบตเตอรี่ขนาดกลาง", "Medium Battery",
        "แบตเตอรี่ขนาดเล็ก", "Small Battery",
        "แบตเตอรี่ขนาดใหญ่", "Large Battery",
        "แบตเต็มแล้ว", "Battery is already full",
        "แบบดั้งเดิม — เหมือนพีซีต้นฉบับ\n   คลิกซ้ายที่พื้น = เดินไป · คลิกซ้ายที่ศัตรู = เลือกเป้าแล้ววิ่งเข้าไปตี\n   คลิกขวา = ล็อกศัตรูที่ใกล้สุดให้เอง ออกสกิลที่เลือก แล้วตีต่อเนื่องจนตาย (วิ่งเข้าระยะให้เอง)\n   คลิกขวาที่ตัวศัตรูตรง ๆ = เลือกตัวนั้น · ปิดช่องด้านบน = คลิกขวาออกสกิลใส่เป้าที่เลือกไว้ครั้งเดียว\n   กดปุ่มกลาง (ล้อเมาส์) ค้างแล้วลาก = หมุนกล้อง · หมุนล้อ = ซูม\n   ไม่ใช้ W A S D เดิน ปุ่มพวกนี้เอาไปผูกกับสกิลได้ที่แท็บปุ่มลัด\n\nแบบโมเดิร์น — แบบที่เล่นกันอยู่\n   W A S D เดิน · คลิกซ้ายค้างแล้วลาก = หมุนกล้อง · คลิกขวา = ล็อกศัตรูใกล้สุด + ออกสกิล + ตีต่อเนื่อง\n\nทั้งสองแบบ คลิกขวาไม่หมุนกล้อง และเดินออกเองเมื่อไหร่ก็หยุดตีทันที", "Classic — like the original PC game\n   Left-click ground = move · Left-click enemy = target it and run in to attack\n   Right-click = auto-lock the nearest enemy, use the selected skill, attack until it dies (runs into range)\n   Right-click an enemy directly = target it · Box above off = right-click casts once on the current target\n   Hold middle button (mouse wheel) and drag = rotate camera · Scroll wheel = zoom\n   W A S D don't move you; bind them to skills in the Shortcuts tab\n\nModern — the common layout\n   W A S D = move · Hold left-click and drag = rotate camera · Right-click = lock nearest enemy + skill + keep attacking\n\nBoth: right-click never rotates the camera, and moving yourself stops attacking at once",
        "แผงเลือกเป้า", "Target List",
        "แฟชั่น / พาหนะ", "Costume / Vehicle",
        "แฟชั่นถาวร", "Permanent fashion",
        "แฟชั่นถาวรจากยอดสะสม - ขายแล้วกดรับชิ้นนี้ใหม่จากเว็บไม่ได้", "Permanent top-up fashion - once sold, this piece can't be claimed again from the website",
        "แมพนี้ท้าดวลได้ · เป็นเขตปลอดภัย ตีได้เฉพาะคู่ประลองเท่านั้น", "Duels allowed on this map · safe zone, you can only hit your duel opponent",
        "แมพนี้เดินไปร้านยาไม่ได้ - ลองเปิดร้านยาด่วนแทน", "Can't walk to a potion shop on this map - try the Quick Potion Shop",
        "แมพส่วนตัวของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้เข้าแมพ (ครั้งเดียวต่อรอบ)", "Party's private map · boss spawns when the party enters (once per run)",
        "แม่นยำ % (ของสวม)", "Accuracy % (gear)",
        "แยกจากบอท ไม่ต้องเปิดออโต้ล่า", "Separate from the bot - no need to turn on Auto hunt",
        "แลกกล่อง", "Exchange",
        "แลกกุญแจ", "Key Exchange",
        "แสดง", "Show",
        "แสดงฉายาของคนอื่น (อันดับ / ตำแหน่ง / กิจกรรม)", "Show other players' titles (rank / position / event)",
        "แสดงฉายาของตัวเอง (อันดับ / ตำแหน่ง / กิจกรรม)", "Show your own titles (rank / position / event)",
        "แสดงชื่อกิลด์ของคนอื่น", "Show other players' guild names",
        "แสดงชื่อกิลด์ของตัวเอง", "Show your own guild name",
        "แสดงชื่อตัวเอง", "Show your own name",
        "แสดงชื่อผู้เล่นคนอื่น (Name Display)", "Show other players' names (Name Display)",
        "แสดงทั้งหมด", "Show All",
        "แสดงป้ายร้านค้าส่วนตัวของคนอื่น", "Show other players' shop signs",
        "แอปในเครื่อง  <b>{0}</b>   รุ่นล่าสุด  <b>{1}</b>\n\n", "Installed  <b>{0}</b>   Latest  <b>{1}</b>\n\n",
        "โกง/บอท", "Cheating/Bot",
        "โชว์ประกาศผู้โชคดี (วินาที)", "Show winners notice (seconds)",
        "โดนลากออกนอกวง/ไม่มีมอนในวง → เดินกลับจุดที่กด START เอง", "Dragged out of range / no monsters in range → walks back to where START was pressed",
        "โปรแกรม {0}", "Program {0}",
        "โปรแกรมดักแก้ตัวเกมกำลังทำงาน ({0})", "A game-hooking program is running ({0})",
        "โรงเรียน", "School",
        "โหมด PK", "PK Mode",
        "โหมดดวล ไม่สามารถใช้ยาได้", "Can't use potions in a duel",
        "โหลดข้อมูลฉายาไม่ได้ (เซิร์ฟเวอร์ยังไม่รองรับหรือไม่ตอบ)\nลองใหม่ภายหลัง", "Could not load titles (server does not support it yet or did not answer)\nPlease try again later",
        "โหลดอันดับไม่ได้ แตะแท็บเพื่อลองใหม่", "Couldn't load rankings. Tap a tab to try again.",
        "โหลดแพ็กเกจจาก App Store ไม่สำเร็จ ตรวจสอบอินเทอร์เน็ตแล้วกดลองใหม่", "Couldn't load App Store packages. Check your internet and tap Retry.",
        "โหลดไฟล์ '{0}' ไม่สำเร็จหลังลอง 3 รอบ\nตรวจสอบอินเทอร์เน็ตแล้วลองใหม่", "Failed to download '{0}' after 3 tries\nCheck your internet and retry",
        "โหวต", "Vote",
        "โหวตหัวกิล", "Master Vote",
        "โหวตเปลี่ยนหัวกิล", "Vote for a New Club Master",
        "โหวตแล้ว", "Vote cast",
        "โหวตให้ {0} เป็นหัวกิล?", "Vote for {0} as Club Master?",
        "โอกาสสำเร็จ <b><color=#8CF2FF>{0}</color></b>   ·   ใช้ {1} x{2} (มี {3})", "Success chance <b><color=#8CF2FF>{0}</color></b>   ·   Uses {1} x{2} (have {3})",
        "โอกาสไอเทมแตกหายถาวร {0}% (ค่าปรับและการ์ดไม่คืน)", "Chance the item breaks for good: {0}% (fee and card not refunded)",
        "ใช้ {0} (ล็อกได้ {1} ช่อง) · ล็อกแล้ว {2}/{1} · บัตรถูกใช้ 1 ใบ", "Using {0} (locks {1} slot(s)) · locked {2}/{1} · 1 card used",
        "ใช้ {0} 1 ใบ - ทำลายฟรี", "Uses 1 {0} - free destroy",
        "ใช้ {0} x1 (มี {1})", "Uses {0} x1 (have {1})",
        "ใช้กับพาหนะคันนี้ไม่ได้ - แบตเตอรี่ใช้กับ Hover Board, มอเตอร์ไซค์ใช้น้ำมันรถมอเตอร์ไซค์, รถยนต์ใช้น้ำมันรถยนต์", "Can't use on this vehicle - Batteries for Hover Boards, Motorbike Fuel for motorbikes, Car Fuel for cars",
        "ใช้ตีบวก/ปรับเรทกับอุปกรณ์ที่ไม่ผูก อุปกรณ์ชิ้นนั้นจะกลายเป็นผูกติดตัว", "Using it to upgrade/re-roll unbound gear makes that gear Bound",
        "ใช้น้ำยาล้างธาตุ", "Use Element Remover",
        "ใช้บัตรล็อก", "Use Lock Card",
        "ใช้ปุ่มเลข 0-9 บนคีย์บอร์ด (ปิด = กดเลขแล้วไม่ใช้สกิล)", "Use number keys 0-9 on the keyboard (off = number keys don't use skills)",
        "ใช้ยาตีบวก", "Use Upgrade Potion",
        "ใช้สกิลนี้กับเป้าหมายนี้ไม่ได้", "Can't use this skill on this target",
        "ใช้สกิลในเขตปลอดภัยไม่ได้", "Skills can't be used in a safe zone",
        "ใช้อยู่", "In use",
        "ใช้อาหารไม่สำเร็จ", "Couldn't use food",
        "ใช้อาหารไม่สำเร็จ ({0})", "Couldn't use food ({0})",
        "ใช้แคปซูล EXP", "Use EXP Capsule",
        "ใช้แล้วแคปซูลหายไป 1 ชิ้น", "Uses up 1 capsule",
        "ใช้ไปครั้งละ 1 ชิ้น หมดแล้วหายไป", "Uses 1 piece each time; gone when it runs out",
        "ในศึกนี้ระบบปิดเงาและภาพนวลให้อัตโนมัติเพื่อความลื่น ออกจากแมพแล้วกลับเป็นค่าที่ตั้งไว้", "Shadows and soft-look effects are turned off automatically in this war for smoother play. Your settings return when you leave the map.",
        "ในสนาม  →  ออก", "In Arena  →  Leave",
        "ในสนามใช้ได้เฉพาะยากิจกรรมที่แจกให้ · รางวัลส่งทางจดหมาย", "Only the event potions handed out work in the arena · rewards come by mail",
        "ใบอนุญาตขายของ (15 วัน)", "Vendor License (15 Days)",
        "ใส่ฉายาอันดับดีที่สุดให้เอง เปลี่ยนตามอันดับ", "Wears your best-ranked title, changes with your rank",
        "ใส่อยู่", "Wearing",
        "ใส่อยู่ (อัตโนมัติ)", "Wearing (auto)",
        "ใหม่", "New",
        "ใหม่:", "New:",
        "ให้ผู้อื่นดูค่าปรับเรทไอเทมของฉัน (ปิด = เห็นแค่ว่าใส่อะไร)", "Let others see my items' rolled stats (off = they only see what I wear)",
        "ได้กล่องสุ่ม 1 ใบ เปิดแล้วสุ่มได้ {0} ชิ้นจากรายการนี้ (แตะดูรายละเอียด):", "You get 1 Random Box. Opening it gives {0} random item(s) from this list (tap for details):",
        "ได้ครบเสียงแล้ว แต่ตอนนี้มีศึกสโมสรอยู่ - โหวตอีกครั้งหลังจบศึกเพื่อเปลี่ยนหัวกิล", "Enough votes, but a guild battle is running - vote again after it ends to change the master",
        "ได้คืน {0:N0} {1}", "Get back {0:N0} {1}",
        "ได้รับ {0:N0} {1} คืนแล้ว", "{0:N0} {1} refunded to you",
        "ได้รับ: ", "Rewards: ",
        "ไปช่อง {0}", "Go to Channel {0}",
        "ไปร้านยาไม่สำเร็จ (นานเกินไป)", "Couldn't reach the potion shop (took too long)",
        "ไพ่ทาโร่ทุกใบ (ปิด = บอทไม่ขายไพ่)", "All tarot cards (off = Auto never sells cards)",
        "ไฟฟ้าข้ามเซิร์ฟ", "Cross-Server War",
        "ไฟฟ้าข้ามเซิร์ฟจบแล้ว - {0} ชนะ!", "Cross-Server School War over - {0} wins!",
        "ไฟฟ้าข้ามเซิร์ฟจบแล้ว - กำลังพากลับเซิร์ฟของคุณ...", "The cross-server war has ended - returning to your server...",
        "ไฟฟ้าข้ามเซิร์ฟจบแล้ว - เสมอ", "Cross-Server School War over - Draw",
        "ไฟล์ของโปรแกรมโกงถูกฉีดเข้าตัวเกม ({0})", "A cheat program's file was injected into the game ({0})",
        "ไม่ต้องถามอีก", "Don't Ask Again",
        "ไม่ต้องถามอีกสำหรับ{0}", "Don't ask again for {0}",
        "ไม่พบจดหมาย", "Mail not found",
        "ไม่พบบอสตัวนี้ในแมพ - แจ้งทีมงาน", "Boss not found on the map - please tell the staff",
        "ไม่พบบัตรเปลี่ยนอาชีพในกระเป๋า", "No Class Change Card in your Inventory",
        "ไม่พบพ่อค้ายาตรงจุดที่ควรอยู่", "Potion seller not found where expected",
        "ไม่พบร้านขายยา", "Potion shop not found",
        "ไม่พบไอเทมชิ้นนี้", "This item was not found",
        "ไม่มีกล่องบัพในกระเป๋า", "No Buff Box in your bag",
        "ไม่มีการ์ดปรับเรทในกระเป๋า", "No Remodel Card in bag",
        "ไม่มีข้อมูล", "No data",
        "ไม่มีบัตรทิ้งขยะ - เสียค่าทำลาย 10,000", "No Garbage Card - destroy fee 10,000",
        "ไม่มีบัตรล็อก - ทุกออปชันจะถูกสุ่มใหม่", "No lock card - all options will be re-rolled",
        "ไม่มีบัตรสแตมป์ในกระเป๋า", "No Stamp Card in bag",
        "ไม่มีสูตรที่ตรงกับตัวกรอง\nลองเปลี่ยนประเภทหรือปิดปุ่มกรองด้านบน", "No recipe matches the filters.\nTry another category or turn off the filter buttons above.",
        "ไม่มีอาการผิดปกติ", "No status ailments",
        "ไม่มีเป้าหมาย", "No targets",
        "ไม่มีแต้มที่ลงไว้ในสถานะนี้ให้คืนเพิ่ม", "No more points in this stat to refund",
        "ไม่มีใครยืนบนเลขนี้", "Nobody stood on this number",
        "ไม่มีในแมพ", "Not in Map",
        "ไม่มีไอเทมที่ฝากเข้าคลังสโมสรได้ (ต้องเป็นของที่แลกเปลี่ยนได้)", "No items can be deposited to the Club Locker (must be tradable)",
        "ไม่มีไอเทมให้เก็บในระยะ", "No items in range to pick up",
        "ไม่สามารถสมัครขณะอยู่ในดันเจี้ยน", "Can't register while in a Dungeon",
        "ไม่หมดไปตอนคืนชีพ ใช้ได้ตลอดที่ยังสวมอยู่", "Not used up by reviving; works as long as it is worn",
        "ไม่อยากเสียชิ้นนี้ ให้ถอดออกก่อนตีบวก", "Take it off before upgrading if you do not want to lose it",
        "ไม่ออนไลน์", "Offline",
        "ไม่ออนไลน์ {0} ชม.", "Offline {0}h",
        "ไม่ออนไลน์ {0} นาที", "Offline {0} min",
        "ไม่ออนไลน์ {0} วัน {1} ชม.", "Offline {0}d {1}h",
        "ไม่ได้อยู่ในสายตา", "Not in view",
        "ไม่ได้ออน 5 วัน", "Not online in 5 days",
        "ไม่ได้ออนเกิน 5 วัน", "Offline for over 5 days",
        "ไว้ทีหลัง", "Later",
        "ไอดีนี้ถูกระงับการคุยด้วยเสียง", "This account is banned from voice chat",
        "ไอดีนี้ยังไม่ได้ยืนยันอีเมล กรุณากดลิงก์ในอีเมล หรือส่งใหม่ที่ game.example/account/verify", "This ID has not verified its email. Tap the link in the email, or resend it at game.example/account/verify",
        "ไอดีหรือรหัสผ่านไม่ถูกต้อง", "Incorrect ID or password",
        "ไอเทม", "Item",
        "ไอเทม +{0}", "Item +{0}",
        "ไอเทม/หินนี้ใช้ตารางพิเศษ - อัตราจริงเซิร์ฟเป็นผู้ตัดสิน", "This item/stone uses a special table - the server decides the real rates",
        "ไอเทมจะถูกลบทันทีและคืนซ้ำไม่ได้", "The item is deleted right away and can't be returned again",
        "ไอเทมจะหายถาวร กู้คืนไม่ได้", "The item is gone for good and can't be recovered",
        "ไอเทมชนิดนี้ (ของซ้อนกอง/ของมีอายุ) คืนได้เฉพาะตอนยังอยู่ในจดหมาย ก่อนกดรับ", "This kind of item (stackable / timed) can only be returned while still in the mail, before you take it",
        "ไอเทมชิ้นนี้คืนไปแล้ว", "This item has already been returned",
        "ไอเทมชิ้นนี้เคยถูกสวมใส่หรือย้ายออกจากกระเป๋าแล้ว (สวมใส่ เทรด ลงตลาด ส่งจดหมาย เก็บเข้าคลัง) จึงคืนไม่ได้", "This item was worn or moved out of the bag before (worn, traded, listed, mailed or stored), so it can't be returned",
        "ไอเทมชิ้นนี้ไม่ได้ซื้อจากช็อปด้วยตัวเอง หรือซื้อก่อนเปิดระบบคืนไอเทม (ของแจก ของชดเชย ของจากกล่อง คืนไม่ได้)", "You didn't buy this item from the shop yourself, or bought it before returns opened (gifts, compensation and box items can't be returned)",
        "ไอเทมถูกใช้หรือถูกแก้ไขแล้ว (ใช้ไปบางส่วน ตีบวก ใส่ออปชัน ห่อ สวมชุดคลุม ปลดผูก หรือต่ออายุ) จึงคืนไม่ได้", "This item was used or changed (partly used, upgraded, options added, wrapped, costume applied, unbound or extended), so it can't be returned",
        "ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ", "This item is Bound (Item Mall/starter item) - it can't be traded, sold, or sent",
        "ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) แลกเปลี่ยนไม่ได้", "This item is Bound (Item Shop/starter item) and can't be traded",
        "ไอเทมนี้ใช้เปลี่ยนอาชีพไม่ได้", "This item can't change class",
        "ไอเทมสิ้นเปลือง", "Consumables",
        "ไอเทมเงินM", "Gold Items",
        "ไอเทมในจดหมายจะถูกลบทันทีและคืนซ้ำไม่ได้", "The item in this mail is deleted right away and can't be returned again",
        "ไอเท็มดรอป  <color=#b0a592>({0} รายการ)</color>", "Item Drops  <color=#b0a592>({0} items)</color>",
        "• ของที่อาชีพใหม่ใส่ไม่ได้ถูกถอดลงกระเป๋า (กระเป๋าต้องว่างพอ)", "• Gear the new class can't wear goes to your Inventory (needs enough free space)",
        "• สกิลของอาชีพเดิมหายทั้งหมด (คืนค่าเรียนสกิลเป็นเงิน)", "• All skills of the old class are removed (skill learning costs refunded as money)",
        "• แต้มสเตตัสและแต้มสกิลคืนให้ลงใหม่ทั้งหมด", "• All stat points and skill points are refunded to spend again",
        "• ใช้ได้ในเขตปลอดภัย แล้วกลับสู่หน้าเลือกตัวละคร", "• Use in a safe zone; you then return to character select",
        "≈ {0} ล้าน", "≈ {0} million",
        "★ {0} - ล็อกได้ {1} ช่อง (เลือกแล้ว {2}) แตะออปชันเพื่อล็อก", "★ {0} - locks {1} slot(s) ({2} picked) tap options to lock",
    };

    /// <summary>Language switched — drop the translation table so Map()
    /// reloads it.</summary>
    static void Rebuild() {
        // Clears only the uitext table. The server tables are cleared by their own handler
        // registered in EnsureServer, so switching language drops both caches without either
        // method knowing about the other's fields.
        map = null;
    }

    /// <summary>
    /// Builds the client lookup on first use and after every language change. Overlay uitext
    /// entries go in first, then for "en" the ExtraEn pairs are written over them. If the same Thai
    /// key appears twice in ExtraEn, the later pair wins, because each write simply replaces the
    /// value.
    /// </summary>
    static Dictionary<string, string> Map() {
        // The subscription happens here, not in a static constructor, so nothing is registered
        // until a non-Thai lookup occurs. The flag keeps repeat calls from adding Rebuild to the
        // event again.
        if (!hooked) {
            // Set before subscribing, so the guard already holds for any later call that follows
            // the += below.
            hooked = true;
            // From now on, every language change sets map to null, and the next T call rebuilds it
            // from the new language's overlay.
            World.RanLanguage.Changed += Rebuild;
        }
        // Cached table: returned with no I/O. The table may be empty if the overlay was missing;
        // it is still non-null and is not reloaded.
        if (map != null)
            return map;
        // Pre-sized for the expected entry count to avoid repeated resizing while thousands of
        // keys are added. The field is assigned before loading, so the cache is set even when no
        // overlay asset exists.
        map = new Dictionary<string, string>(4096);
        // OverlayPath can return null, meaning there is no overlay for this language. In that case
        // no asset is loaded, and the table gets only the English extras, or stays empty for other
        // languages.
        var path = World.RanLanguage.OverlayPath("uitext");
        // Resources.Load returns null when no TextAsset exists at the path. That case falls
        // through to the ExtraEn merge below instead of failing.
        var asset = path != null ? Resources.Load<TextAsset>(path) : null;
        if (asset != null) {
            // The overlay text is parsed and then viewed as a key/value object. Only when that
            // view is non-null are entries copied, so a file whose top level is not an object adds
            // nothing.
            var obj = World.CharEffects.RanJson.Obj(World.CharEffects.RanJson.Parse(asset.text));
            if (obj != null)
                foreach (var kv in obj) {
                    // Values that are not strings become null through the as-cast and are skipped,
                    // so nested objects or numbers in the file never enter the table.
                    var v = kv.Value as string;
                    // Empty translations are left out, so T falls back to the Thai source rather
                    // than returning an empty string.
                    if (v != null && v.Length > 0)
                        map[kv.Key] = v;
                }
        }
        // Extra entries take part ONLY for English: for other languages
        // the overlay texts must never be overwritten.
        if (World.RanLanguage.Current == "en") {
            // Walks the flat pair array two items at a time: index i is the Thai key and i+1 its
            // English text. The i+1 bound means a trailing unpaired item is ignored. For example,
            // with 7 items the loop visits i = 0, 2 and 4, then stops because 7 < 7 is false.
            for (int i = 0; i + 1 < ExtraEn.Length; i += 2)
                if (ExtraEn[i + 1].Length > 0)
                    map[ExtraEn[i]] = ExtraEn[i + 1];
        }
        // The same dictionary instance is returned until Rebuild sets the field to null.
        return map;
    }

    /// <summary>Server push messages run through here. Three layers: the
    /// exact-key table from the servermsg overlay, then template matching
    /// for messages the server builds at runtime (the filled-in values are
    /// translated via the map-name table, monster names, the exact table
    /// or uitext), then replacement of known fragments.</summary>
    public static string Server(string text) {
        // Public entry for server messages. It starts at recursion depth 0, which lets nested
        // translation of captured values run up to three template levels deep.
        return Server(text, 0);
    }

    /// <summary>
    /// Tries the layers in a fixed order: exact key, then template match with translated holes,
    /// then fragment replacement. Each layer returns as soon as it succeeds, so a later layer sees
    /// only text the earlier ones could not handle whole.
    /// </summary>
    static string Server(string text, int depth) {
        // Three early returns. Empty input, a Thai session, and text with no Thai characters (for
        // example "12345" or a Latin player name) all come back untouched. No server table is
        // built for them.
        if (string.IsNullOrEmpty(text) || World.RanLanguage.IsThai || !HasThai(text))
            return text;
        // Builds the exact, template and fragment tables on the first call that gets past the
        // guard above. Later calls return at once until a language change clears them.
        EnsureServer();
        // A trimmed copy lets messages padded with spaces or newlines still hit the exact table.
        // The template and fragment layers keep working on the untrimmed text.
        string trimmed = text.Trim();
        // The raw text is tried before the trimmed copy. On a trimmed hit, the English is returned
        // without the original leading or trailing whitespace. Example: " X \n" matches an exact
        // key "X" and comes back as just its English value.
        if (exactServer.TryGetValue(text, out var en) || exactServer.TryGetValue(trimmed, out en))
            return en;
        // Bounds the mutual recursion with Arg. Depth 0 calls Arg, which may call Server at depth
        // 1, then 2, then 3. At depth 3 templates are skipped, so a captured value can only be
        // translated by the exact table or by fragments.
        if (depth < 3) {
            // Templates are tried in LiteralLength order, longest first. Example: for "abcdX", the
            // template "abcd{0}" (literal length 4) is tried before "ab{0}" (length 2), so h0 is
            // "X" and not "cdX". List.Sort is unstable, so templates of equal literal length have
            // no guaranteed order between them.
            foreach (var template in serverTemplates) {
                // Patterns are anchored at both ends, so a template matches only when it covers
                // the whole message, never just a part of it.
                var match = template.Pattern.Match(text);
                // A template that does not match moves on to the next one. Only a format failure
                // ends the template loop early.
                if (!match.Success)
                    continue;
                // One slot per hole index up to the highest one used. When a template uses {0} and
                // {2} only, slot 1 reads a group that does not exist. Its Value is String.Empty,
                // which Arg passes straight through.
                var args = new object[template.Holes];
                // Each captured value is translated on its own through Arg, so a map name or
                // monster name inside a runtime-built message comes out in English too.
                for (int i = 0; i < template.Holes; i++)
                    args[i] = Arg(match.Groups["h" + i].Value, depth);
                // Every slot holds a string, and strings ignore format specifiers. An English side
                // such as "{0:N0}" therefore prints the captured digits exactly as the server sent
                // them, with no regrouping.
                try {
                    // The English side is a composite format string, so doubled braces in it come
                    // out as single braces here. This is why AddServerEntry stores it without
                    // collapsing them.
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, template.English, args);
                } catch (System.FormatException) {
                    // A broken English template, such as one naming a hole index past the argument
                    // count, ends the whole template search. No later template is tried, and the
                    // message goes to fragment replacement instead.
                    break;
                }
            }
        }
        // Fragment pass: starts from the original text, not the trimmed copy, so surrounding
        // whitespace is kept in the result.
        string result = text;
        // Longest keys first, so a long phrase is swapped out before a shorter key it contains
        // could break it apart.
        foreach (var fragment in serverFragments) {
            // Stops once no Thai is left, saving scans of the remaining fragments when the earlier
            // replacements already covered the whole message.
            if (!HasThai(result))
                break;
            // Ordinal search matches the exact code units of the key. The check skips the Replace
            // call, and its new string, for fragments that are absent.
            if (result.IndexOf(fragment.Key, System.StringComparison.Ordinal) >= 0)
                result = result.Replace(fragment.Key, fragment.Value);
        }
        // May still mix Thai and English when only some phrases were known. When no fragment
        // matched, it is the input unchanged.
        return result;
    }

    /// <summary>
    /// Translates one captured template value by trying sources from most to least specific: map
    /// names, monster names, exact server text, UI text, and finally the full Server pipeline one
    /// level deeper. The first source that gives a different string wins.
    /// </summary>
    static string Arg(string value, int depth) {
        // Captured numbers, Latin names and empty captures pass through as they are, so digits in
        // a message are never looked up.
        if (!HasThai(value))
            return value;
        // A non-null result is treated as a known map name. The value is checked here before any
        // other table, so a place name always gets its map-table English.
        string mapName = World.RanMapNames.EnglishOf(value);
        if (mapName != null)
            return mapName;
        // The returned name counts only when it is non-empty and differs from the input. An
        // unchanged echo of the Thai value is treated as "not known" and the search continues.
        string crowName = World.RanLocaleText.CrowName(value);
        if (!string.IsNullOrEmpty(crowName) && crowName != value)
            return crowName;
        // The server exact table is consulted before uitext, so when both hold the same Thai text,
        // the server wording is used inside server messages.
        if (exactServer.TryGetValue(value, out var exact))
            return exact;
        // Falls back to the client UI table. T returns its input unchanged when there is no entry,
        // and that is what the inequality below detects.
        string ui = T(value);
        if (ui != value)
            return ui;
        // The captured text may itself be a server-built sentence, so it goes through the full
        // pipeline with depth raised by one. Exact lookups, then templates while depth stays below
        // 3, then fragments.
        return Server(value, depth + 1);
    }

    /// <summary>
    /// Returns true when any character falls in the Unicode Thai block, U+0E00 to U+0E7F. Server
    /// and Arg use it as a cheap gate, so only text that still holds Thai is worth looking up.
    /// </summary>
    static bool HasThai(string s) {
        // Stops at the first Thai character, so a message that starts in Thai returns after
        // checking one character.
        foreach (char c in s)
            if (c >= '\u0E00' && c <= '\u0E7F')
                return true;
        // Empty input ends here with false, because the loop body never runs.
        return false;
    }

    /// <summary>
    /// Builds the three server tables together from the servermsg overlay. Exact keys are added
    /// first, then templates and fragments are sorted, then the English extras and code templates
    /// are merged in. The method returns at once while the tables are already built.
    /// </summary>
    static void EnsureServer() {
        // Same once-only pattern as Map(): a flag keeps the clearing handler from being added to
        // the event more than once.
        if (!serverHooked) {
            serverHooked = true;
            // The lambda clears all three tables on a language change. They are always rebuilt as
            // a set, so none can outlive the language it was loaded for.
            World.RanLanguage.Changed += () => {
                exactServer = null;
                serverTemplates = null;
                serverFragments = null;
            };
        }
        // Only exactServer is checked, because it is set on the line below together with the
        // lists. When it is non-null, all three tables are built.
        if (exactServer != null)
            return;
        // Fresh containers, pre-sized for the expected counts. They are assigned before the
        // overlay load, so a missing asset still leaves valid empty tables behind.
        exactServer = new Dictionary<string, string>(1024);
        serverTemplates = new List<Template>(256);
        serverFragments = new List<KeyValuePair<string, string>>(512);
        // A null path means this language has no servermsg overlay. The code below then skips
        // loading and keeps only the code-side English entries.
        var path = World.RanLanguage.OverlayPath("servermsg");
        var asset = path != null ? Resources.Load<TextAsset>(path) : null;
        // Null asset and a parsed value that is not an object both leave obj null, and both are
        // handled by the same branch below.
        var obj = asset != null ? World.CharEffects.RanJson.Obj(World.CharEffects.RanJson.Parse(asset.text)) : null;
        // With no overlay object, the English extras and code templates are still merged.
        // MergeExtraServer does its own sorting, so the early return leaves the lists ordered.
        if (obj == null) {
            MergeExtraServer();
            return;
        }
        // Each overlay entry is sorted by AddServerEntry into the exact table, the fragment list
        // or the template list, depending on whether its key holds placeholders.
        foreach (var kv in obj) {
            var v = kv.Value as string;
            // Entries whose key or value is empty, or whose value is not a string, are skipped. An
            // empty key would match only an empty message, and an empty value would blank out
            // text.
            if (v != null && v.Length != 0 && kv.Key.Length != 0)
                AddServerEntry(kv.Key, v);
        }
        // This sort is the one that counts for languages other than "en", because MergeExtraServer
        // returns early for them without sorting. For "en" the lists are sorted again after the
        // merge.
        serverTemplates.Sort((x, y) => y.LiteralLength.CompareTo(x.LiteralLength));
        // Longest fragment keys first, the order the fragment pass in Server depends on.
        serverFragments.Sort((x, y) => y.Key.Length.CompareTo(x.Key.Length));
        // Runs after the overlay load, so for "en" its exact entries overwrite overlay entries
        // that share a key.
        MergeExtraServer();
    }

    /// <summary>Adds one Thai → English pair: without placeholders it goes
    /// to the exact table (and, if long enough, the fragments); with
    /// placeholders it becomes a regex template whose holes capture the
    /// filled-in values.</summary>
    static void AddServerEntry(string th, string english) {
        // Finds every placeholder in the Thai key, such as "{0}" or "{1:N0}". Their positions
        // split the key into literal pieces and holes.
        var holes = Hole.Matches(th);
        // No placeholders means the key is a fixed sentence. It becomes an exact entry, and also a
        // fragment if long enough, but never a regex template.
        if (holes.Count == 0) {
            // Doubled braces are collapsed because the incoming message carries single braces. A
            // key stored as "{{x}}" must match the literal text "{x}".
            string key = th.Replace("{{", "{").Replace("}}", "}");
            // The value is collapsed too, because exact and fragment values are returned or
            // spliced in directly and never pass through string.Format.
            string value = english.Replace("{{", "{").Replace("}}", "}");
            // A later pair with the same key replaces an earlier one. This lets entries merged
            // after the overlay override it.
            exactServer[key] = value;
            // Keys shorter than 4 characters after trimming stay exact-only. This keeps a short
            // word from being replaced inside unrelated longer messages during the fragment pass.
            if (key.Trim().Length >= 4)
                serverFragments.Add(new KeyValuePair<string, string>(key, value));
            return;
        }
        // Anchored at the start here and at the end below, so a template must cover the whole
        // message.
        var pattern = new StringBuilder("^");
        // Records which hole indexes already have a named group, so a repeated index becomes a
        // backreference instead of a second group with the same name.
        var seen = new HashSet<int>();
        // pos tracks where the next literal piece begins. literalLength totals the literal
        // characters, which is used for ordering and the minimum-length check. maxHole gives the
        // slot count.
        int pos = 0, literalLength = 0, maxHole = -1;
        // Worked example: "ab{0}cd{1}" builds "^ab(?<h0>.*?)cd(?<h1>.*?)$", with literalLength 4
        // and Holes 2. Matching "abXcdY" captures h0 = "X" and h1 = "Y".
        foreach (Match hole in holes) {
            // Text between the previous hole and this one, with doubled braces collapsed. The
            // length is counted after collapsing, so "{{" counts as one literal character.
            string literal = th.Substring(pos, hole.Index - pos).Replace("{{", "{").Replace("}}", "}");
            // Adds to the running total of literal characters, which later ranks the templates and
            // filters out ones too loose to use.
            literalLength += literal.Length;
            // Escaping makes characters such as '(', '.', '?' or '+' in the text match literally
            // instead of acting as regex syntax.
            pattern.Append(Regex.Escape(literal));
            // The index digits, captured by the Hole regex. Any format or alignment part such as
            // ":N0" is dropped here because matching ignores it.
            int n = int.Parse(hole.Groups[1].Value);
            // Keeps the highest index seen, so Holes covers every index even when they appear out
            // of order or with gaps.
            maxHole = System.Math.Max(maxHole, n);
            // The first use of an index captures lazily with "(?<hN>.*?)". Any repeat becomes
            // "\k<hN>", so "{0} x {0}" matches only when both places hold the same text.
            pattern.Append(seen.Add(n) ? string.Format("(?<h{0}>.*?)", n) : string.Format("\\k<h{0}>", n));
            // Moves past the whole placeholder, including any format suffix, before the next
            // literal piece is cut.
            pos = hole.Index + hole.Length;
        }
        // The literal text after the last hole, collapsed the same way as the pieces between
        // holes.
        string tail = th.Substring(pos).Replace("{{", "{").Replace("}}", "}");
        // Adds the tail so that literalLength covers every non-hole character of the key.
        literalLength += tail.Length;
        // The closing '$' completes the anchoring that '^' started.
        pattern.Append(Regex.Escape(tail)).Append('$');
        // Templates with fewer than 2 literal characters are dropped, since they would match
        // almost any message. Example: "{0} {1}" has literal length 1 and is skipped, and a bare
        // "{0}" has 0.
        if (literalLength < 2)
            return;
        // A pattern that the Regex constructor rejects throws ArgumentException. The entry is then
        // left out silently, and the remaining entries still load.
        try {
            // English is stored with its doubled braces intact, because Server passes it to
            // string.Format, which collapses them itself.
            serverTemplates.Add(new Template {
                Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                English = english,
                Holes = maxHole + 1,
                LiteralLength = literalLength,
            });
        } catch (System.ArgumentException) {
        }
    }

    /// <summary>
    /// English-only merge, run after the overlay load and also when there is no overlay. Fixed
    /// ExtraEn sentences join the exact table, CodeServerTemplates go through AddServerEntry, and
    /// both lists are re-sorted at the end.
    /// </summary>
    static void MergeExtraServer() {
        // Other languages keep only their overlay entries. Their lists were already sorted in
        // EnsureServer, or are empty if no overlay loaded.
        if (World.RanLanguage.Current != "en")
            return;
        // Pairs are read two at a time, as in Map(). Keys or values that are empty, and keys
        // holding '{', are left out, so only fixed sentences join the exact table. ExtraEn
        // templates do not become server regex templates here.
        for (int i = 0; i + 1 < ExtraEn.Length; i += 2)
            if (ExtraEn[i].Length > 0 && ExtraEn[i + 1].Length > 0 && ExtraEn[i].IndexOf('{') < 0)
                exactServer[ExtraEn[i]] = ExtraEn[i + 1];
        // Code-side pairs go through the same splitter as overlay entries. Those with placeholders
        // become regex templates, and the rest become exact entries and, when long enough,
        // fragments.
        for (int i = 0; i + 1 < CodeServerTemplates.Length; i += 2)
            AddServerEntry(CodeServerTemplates[i], CodeServerTemplates[i + 1]);
        // Re-sorting is needed because AddServerEntry only appends. Without this step, templates
        // added by the merge would be tried after shorter overlay templates that match the same
        // message.
        serverTemplates.Sort((x, y) => y.LiteralLength.CompareTo(x.LiteralLength));
        // Fragments may also have been appended by the merge, so the longest-key-first order is
        // restored here.
        serverFragments.Sort((x, y) => y.Key.Length.CompareTo(x.Key.Length));
    }

    /// <summary>
    /// Matches composite-format placeholders such as "{0}", "{1:N0}", "{2,5}" and "{3,-8:0.0}".
    /// Group 1 captures only the index digits. A brace pair with no leading digits, such as "{x}",
    /// is not treated as a hole.
    /// </summary>
    static readonly Regex Hole = new Regex("\\{(\\d+)(?:[,:][^}]*)?\\}", RegexOptions.Compiled);

    /// <summary>
    /// Flat Thai-then-English pairs merged only for "en", through the same AddServerEntry path as
    /// overlay entries. Entries with placeholders become templates, and the rest become exact
    /// entries.
    /// </summary>
    static readonly string[] CodeServerTemplates = new string[] {
        "ตอนนี้ยังแลกชิ้นส่วนเป็นกล่องไม่ได้ - ชิ้นส่วนอยู่ครบ", "Fragments can't be exchanged right now - your fragments are safe",
        "กล่องที่แลกได้ถูกถอนจากร้านแล้ว - แลกไม่ได้ตอนนี้ ชิ้นส่วนอยู่ครบ", "That box is no longer in the shop - can't exchange now, your fragments are safe",
        "{0} มี {1}/{2} ชิ้น - ขาดอีก {3} ชิ้น", "{0}: {1}/{2} - need {3} more",
        "กระเป๋าเต็ม - เว้นช่องว่าง 1 ช่องก่อนแลกกล่อง", "Bag is full - free 1 slot before exchanging",
        "แลก {0} ชิ้นส่วนได้ [{1}] 1 กล่อง", "Exchanged {0} fragments for 1 [{1}]",
    };

    /// <summary>
    /// One compiled server template. Server matches Pattern against the whole message, fills Holes
    /// slots from its named groups, and formats English with them. LiteralLength decides the order
    /// in which templates are tried.
    /// </summary>
    sealed class Template {
        /// <summary>
        /// Anchored at both ends, with Singleline, so the lazy holes can span newlines inside a
        /// message.
        /// </summary>
        public Regex Pattern;
        /// <summary>
        /// A composite format string still holding its placeholders and doubled braces, filled by
        /// string.Format with the translated captures.
        /// </summary>
        public string English;
        /// <summary>
        /// Highest hole index plus one, which is the size of the argument array. Indexes the
        /// template skips still get a slot, holding an empty string.
        /// </summary>
        public int Holes;
        /// <summary>
        /// Count of non-placeholder characters after brace collapsing. Higher values are tried
        /// first, and values below 2 never reach a Template at all.
        /// </summary>
        public int LiteralLength;
    }
}
