/*
 * Drinks HP, MP or SP potions from the bag when a bar falls to or below a configured percent, with
 * settings stored per character. Attach creates the component under the world root. Each Update
 * re-syncs settings for the current character, then tries HP, then MP, then SP, and stops after
 * the first potion sent. RanWarPotionSettings holds the values: it loads them from PlayerPrefs
 * keys prefixed by character number, saves them through RanSettingsCloud, and raises Changed after
 * either. Chat notes are deduplicated by text until the system is toggled.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ดื่มยา HP/MP/SP อัตโนมัติเมื่อค่าต่ำกว่าเปอร์เซ็นต์ที่ตั้งไว้</summary>
    public sealed class RanWarPotion : MonoBehaviour
    {
        /// <summary>
        /// After a successful drink, that same bar waits this long before it may drink again.
        /// </summary>
        private const float BarGap = 0.3f;      // ช่วงห่างขั้นต่ำต่อแถบ
        /// <summary>
        /// After any drink, Update waits this long before trying any bar, which limits sends to one
        /// per 0.15 s.
        /// </summary>
        private const float AnyGap = 0.15f;     // ช่วงห่างขั้นต่ำระหว่างการใช้ยาใดๆ
        /// <summary>
        /// Applied to a bar when no potion is found or the drink is blocked, so the bag is not
        /// rescanned every frame.
        /// </summary>
        private const float RetryGap = 1f;      // รอก่อนลองใหม่เมื่อใช้ยาไม่ได้

        public static RanWarPotion Instance { get; private set; }
        public static bool Active { get { return RanWarPotionSettings.Enabled; } }

        public static RanWarPotion Attach(Transform worldRoot)
        {
            var go = new GameObject("WarPotion");
            go.transform.SetParent(worldRoot, false);
            Instance = go.AddComponent<RanWarPotion>();
            // Loads the current character's values at once, so Enabled is correct before the first
            // Update.
            RanWarPotionSettings.Sync();
            return Instance;
        }

        private void OnDestroy()
        {
            // Clearing only when this is the current instance keeps an older component's
            // destruction from unsetting a newer one.
            if (Instance == this) Instance = null;
        }

        /// <summary>เปิด/ปิดระบบ บันทึกค่า แล้วแจ้งในแชต</summary>
        public static void SetEnabled(bool on)
        {
            RanWarPotionSettings.Enabled = on;
            RanWarPotionSettings.Save();
            // Clearing the shared note set lets each warning print again after a toggle.
            said.Clear();
            RanHudMobile.Instance?.AddChatLine(on ? Tr.T("เติมยาออโต้ (สงคราม): เปิด") : Tr.T("เติมยาออโต้ (สงคราม): ปิด"));
        }

        private enum Bar { Hp, Mp, Sp }
        /// <summary>
        /// Per-bar ready times, indexed by the Bar enum value.
        /// </summary>
        private readonly float[] nextBar = new float[3];
        private float nextAny;
        private readonly Dictionary<int, float> lastUsed = new Dictionary<int, float>();   // key -> เวลาที่ใช้ล่าสุด

        private void Update()
        {
            // Sync returns immediately unless ChaNum differs from the character already loaded.
            RanWarPotionSettings.Sync();   // เปลี่ยนตัวละคร = โหลดค่าของตัวนั้น
            if (!RanWarPotionSettings.Enabled) return;
            if (GameSession.ChaNum <= 0 || GameSession.IsDown) return;
            if (WorldNet.Instance == null || Time.time < nextAny) return;
            if (TryDrink(Bar.Hp, GameSession.Hp, GameSession.MaxHp, RanWarPotionSettings.HpPercent,
                         RanWarPotionSettings.HpItemMid, RanWarPotionSettings.HpItemSid)) return;
            if (TryDrink(Bar.Mp, GameSession.Mp, GameSession.MaxMp, RanWarPotionSettings.MpPercent,
                         RanWarPotionSettings.MpItemMid, RanWarPotionSettings.MpItemSid)) return;
            TryDrink(Bar.Sp, GameSession.Sp, GameSession.MaxSp, RanWarPotionSettings.SpPercent,
                     RanWarPotionSettings.SpItemMid, RanWarPotionSettings.SpItemSid);
        }

        private static string BarName(Bar bar) => bar == Bar.Mp ? "MP" : bar == Bar.Hp ? "HP" : "SP";
        /// <summary>
        /// bar follows the Bar enum order: 0 is HP, 1 is MP, and any other value is SP.
        /// </summary>
        public static bool Restores(RanItemTable.Item item, int bar) =>
            bar == 1 ? item.RestoresMp : bar == 0 ? item.RestoresHp : item.RestoresSp;
        /// <summary>ยา a แรงกว่ายา b หรือไม่</summary>
        public static bool Stronger(RanItemTable.Item a, RanItemTable.Item b) =>
            a.Ratio != b.Ratio ? a.Ratio : a.CureVolume > b.CureVolume;

        private bool TryDrink(Bar bar, int now, int max, int percent, int wantMid, int wantSid)
        {
            int b = (int)bar;
            // Percent 0 turns a bar off, and a bar reading 0 never triggers a drink.
            if (percent <= 0 || max <= 0 || now <= 0) return false;
            // This tests now/max <= percent/100 without division, and long avoids overflow. For
            // max 5000 and percent 60, 3000*100 = 300000 equals 5000*60, so it drinks; 3001 does
            // not.
            if ((long)now * 100 > (long)max * percent) return false;
            if (Time.time < nextBar[b]) return false;

            // Main and sub ids both 0 mean no preferred potion has been chosen.
            bool wantSet = wantMid != 0 || wantSid != 0;
            RanItemTable.Item pick = null, strongest = null;
            foreach (var own in GameSession.Bag)
            {
                var it = RanItemTable.Get(own.MainId, own.SubId);
                if (it == null || !it.IsDrug || it.IsPetFood || !Restores(it, b) || CoolingDown(it))
                    continue;
                // The preferred potion is taken as soon as it is found. Until then, the strongest
                // usable one seen so far is kept as the fallback.
                if (wantSet && own.MainId == wantMid && own.SubId == wantSid) { pick = it; break; }
                if (strongest == null || Stronger(it, strongest)) strongest = it;
            }
            if (pick == null)
            {
                if (strongest == null)
                {
                    Say(Tr.F("เติมยาออโต้: ไม่มียา{0}ในกระเป๋า", BarName(bar))); nextBar[b] = Time.time + RetryGap; return false;
                }
                // The fallback note is only shown when a preferred potion was set but none usable
                // was found.
                if (wantSet) Say(Tr.F("เติมยาออโต้: ยา{0}ที่เลือกไว้หมด ใช้ขวดอื่นในกระเป๋าแทน", BarName(bar)));
                pick = strongest;
            }
            // A non-null reason refuses the drink; the reason is shown and the bar backs off for
            // RetryGap.
            string blocked = RanConsumables.DrugBlockedReason(pick, false);
            if (blocked != null)
            {
                Say(Tr.F("เติมยาออโต้: {0}", blocked)); nextBar[b] = Time.time + RetryGap; return false;
            }
            nextBar[b] = Time.time + BarGap;
            nextAny = Time.time + AnyGap;
            // Items with a cool time are stamped so CoolingDown skips them. Stamped at 10.0 with
            // CoolTime 3, an item is skipped until 13.0.
            if (pick.CoolTime > 0) lastUsed[Key(pick)] = Time.time;
            WorldNet.Instance.SendUseItem(pick.MainId, pick.SubId, 0);
            return true;
        }
        /// <summary>
        /// Packs the main id into the high bits and the low 16 bits of the sub id into the low
        /// bits. For example, 5,2 gives 327682.
        /// </summary>
        private static int Key(RanItemTable.Item item) => item.MainId << 16 | (item.SubId & 0xFFFF);
        private bool CoolingDown(RanItemTable.Item item) =>
            item.CoolTime > 0 && lastUsed.TryGetValue(Key(item), out float t) && Time.time < t + item.CoolTime;

        /// <summary>
        /// Static, so all instances share it. Each distinct note text reaches chat only once until
        /// SetEnabled clears it.
        /// </summary>
        private static readonly HashSet<string> said = new HashSet<string>();
        private static void Say(string note)
        {
            if (said.Add(note)) RanHudMobile.Instance?.AddChatLine(note);
        }
    }

    /// <summary>ค่าตั้งของการเติมยาออโต้ แยกตามตัวละคร</summary>
    public static class RanWarPotionSettings
    {
        public static event System.Action Changed;

        public static bool Enabled;
        public static int HpPercent = 60;
        public static int MpPercent = 30;
        public static int SpPercent = 0;
        public static int HpItemMid, HpItemSid;
        public static int MpItemMid, MpItemSid;
        public static int SpItemMid, SpItemSid;

        /// <summary>
        /// The character whose values are loaded; -1 means none, so the first Sync with a valid
        /// ChaNum loads.
        /// </summary>
        private static int loadedFor = -1;
        private const string Root = "ran.warpot.";
        private static string Prefix(int cha) => Root + cha + ".";

        /// <summary>โหลดค่าใหม่เมื่อ ChaNum เปลี่ยน แล้วใช้ค่าที่รอจากคลาวด์</summary>
        public static void Sync()
        {
            int cha = GameSession.ChaNum;
            // A ChaNum of 0 or below means no character, and the current values are left in place.
            if (cha <= 0 || cha == loadedFor) return;
            Load(cha);
            // Runs after Load so pending cloud values land on top of the freshly loaded ones; 2 is
            // the same argument Save passes to Upload.
            RanSettingsCloud.ApplyPending(2);
        }

        public static string PrefixOf(int cha) => Prefix(cha);

        /// <summary>โหลดค่าของตัวละครปัจจุบันใหม่จาก PlayerPrefs</summary>
        public static void ReloadFromPrefs()
        {
            int cha = GameSession.ChaNum;
            if (cha > 0) Load(cha);
        }

        private static void Load(int cha)
        {
            loadedFor = cha;
            string k = Prefix(cha);
            Enabled = PlayerPrefs.GetInt(k + "on", 0) != 0;
            // Percents are clamped to 0–95. A stored 100 loads as 95, and a negative value loads
            // as 0, which turns that bar off.
            HpPercent = Mathf.Clamp(PlayerPrefs.GetInt(k + "hp", 60), 0, 95);
            MpPercent = Mathf.Clamp(PlayerPrefs.GetInt(k + "mp", 30), 0, 95);
            SpPercent = Mathf.Clamp(PlayerPrefs.GetInt(k + "sp", 0), 0, 95);
            HpItemMid = PlayerPrefs.GetInt(k + "hpitem.m", 0); HpItemSid = PlayerPrefs.GetInt(k + "hpitem.s", 0);
            MpItemMid = PlayerPrefs.GetInt(k + "mpitem.m", 0); MpItemSid = PlayerPrefs.GetInt(k + "mpitem.s", 0);
            SpItemMid = PlayerPrefs.GetInt(k + "spitem.m", 0); SpItemSid = PlayerPrefs.GetInt(k + "spitem.s", 0);
            Changed?.Invoke();
        }

        public static void Save()
        {
            int cha = GameSession.ChaNum;
            // With no character yet, nothing is written, but listeners still get Changed.
            if (cha <= 0)   // ยังไม่เข้าเกม
            {
                Changed?.Invoke();
                return;
            }
            // Marks this character as loaded so the next Sync does not reload over the values just
            // saved.
            loadedFor = cha;
            // Key names after the prefix match the ones Load reads.
            var w = new RanSettingsCloud.Writer(Prefix(cha));
            w.Int("on", Enabled ? 1 : 0);
            w.Int("hp", HpPercent); w.Int("mp", MpPercent); w.Int("sp", SpPercent);
            w.Int("hpitem.m", HpItemMid); w.Int("hpitem.s", HpItemSid);
            w.Int("mpitem.m", MpItemMid); w.Int("mpitem.s", MpItemSid);
            w.Int("spitem.m", SpItemMid); w.Int("spitem.s", SpItemSid);
            PlayerPrefs.Save();
            RanSettingsCloud.Upload(2, w.Values);
            Changed?.Invoke();
        }
    }
}
