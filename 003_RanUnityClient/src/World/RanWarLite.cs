/*
 * Switches a lighter graphics mode on war maps (map 222, or while RanXWarClient.InWar) and decides
 * which corpses to hide. Active combines the Enabled switch with the war-map test. OnWorldBuilt
 * and Tick compare Active with appliedActive and re-run RanGraphicsOptions.Apply when it changes;
 * Tick also re-applies RanSoftLook. LocalCanRevive caches, per class, whether any skill that class
 * can learn carries a rebirth spec, and HideCorpseOf builds on it. A chat notice is printed once
 * per map while Active.
 */
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>โหมดเบาในแมพศึก (แมพ 222 หรือระหว่าง X-War): ปิดเงาและภาพนวลให้อัตโนมัติ
    /// และซ่อนร่างศพตาม HideCorpseOf ออกจากแมพแล้วกลับเป็นค่าที่ตั้งไว้</summary>
    public static class RanWarLite
    {
        /// <summary>ชนิดสเปกของสกิลชุบชีวิต</summary>
        public const int SpecRebirth = 3;
        public static bool Enabled = true;
        public static bool HideCorpses = true;
        private static bool reviver;            // ค่าที่คำนวณไว้ของ LocalCanRevive
        private static int reviverClass = -1;   // คลาสที่คำนวณ reviver ไว้ — เปลี่ยนคลาสคิดใหม่
        private static bool appliedActive;      // ค่า Active ที่นำไปใช้ครั้งล่าสุด
        private static int noticedMap = -1;     // แมพที่ประกาศข้อความรอบนี้ไปแล้ว; -1 = ยังไม่ได้ประกาศ
        private static float nextTick;          // เวลาที่จะเช็คครั้งถัดไป
        public static bool OnWarMap
        {
            get { return GameSession.MapId == 222 || RanXWarClient.InWar; }
        }

        public static bool Active
        {
            get { return Enabled && OnWarMap; }
        }

        /// <summary>คลาสของตัวละครเรามีสกิลชุบชีวิตหรือไม่ (คำนวณใหม่เมื่อคลาสเปลี่ยน)</summary>
        public static bool LocalCanRevive
        {
            get
            {
                int cls = GameSession.ClassIndex;
                // The cache is keyed only by class index, so the skill table is scanned once per
                // class change rather than on every corpse check.
                if (cls != reviverClass)
                {
                    reviverClass = cls;
                    reviver = ComputeCanRevive(cls);
                }
                return reviver;
            }
        }

        private static bool ComputeCanRevive(int cls)
        {
            // Classes outside 0–30 give false, which keeps the shift below clear of the sign bit.
            // For example, class 3 tests mask bit 8.
            if (cls < 0 || cls > 30)
                return false;
            int bit = 1 << cls;
            // reviverClass is already set before this runs, so a read failure is cached as false
            // and is not retried until the class index changes.
            try
            {
                foreach (RanSkillTable.Skill s in RanSkillTable.All)
                {
                    if (s == null || s.Learn == null || (s.Learn.ClassMask & bit) == 0 || s.Specs == null)
                        continue;
                    for (int i = 0; i < s.Specs.Length; i++)
                        if (s.Specs[i].Item1 == SpecRebirth)
                            return true;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[warlite] อ่านตารางสกิลไม่ได้ ถือว่าชุบไม่ได้: " + e.Message);
            }
            return false;
        }
        /// <summary>ซ่อนร่างศพของสังกัด school หรือไม่: ชุบไม่ได้ซ่อนทุกร่าง ชุบได้ซ่อนเฉพาะอีกสังกัด
        /// ระหว่าง X-War แสดงทุกร่าง</summary>
        public static bool HideCorpseOf(int school)
        {
            // Order matters here. Without a rebirth skill, every corpse is hidden, even during
            // X-War. Only a player who can revive reaches the X-War check, where all corpses are
            // shown; outside X-War they see only their own school's corpses.
            if (!HideCorpses || !OnWarMap)
                return false;
            if (!LocalCanRevive)
                return true;
            if (RanXWarClient.InWar)
                return false;
            return school != GameSession.School;
        }

        /// <summary>เรียกเมื่อสร้างแมพเสร็จ</summary>
        public static void OnWorldBuilt()
        {
            // Recording the state first keeps the next Tick from seeing a change and applying the
            // same graphics a second time.
            appliedActive = Active;
            RanGraphicsOptions.Apply();
            NoticeOnce();   // edge-detecting ในตัว: ต่อ MapId
        }

        /// <summary>เช็คทุก 2 วินาที ถ้า Active เปลี่ยนให้ปรับกราฟิกใหม่</summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the 2-second check running even when Time.timeScale is 0.
            if (now < nextTick) return;
            nextTick = now + 2f;
            bool active = Active;
            if (active != appliedActive)
            {
                appliedActive = active;
                RanGraphicsOptions.Apply();
                RanSoftLook.Apply();   // ภาพนวลให้ผลทันทีด้วย
            }
            NoticeOnce();
        }

        /// <summary>แจ้งในแชตครั้งเดียวต่อแมพเมื่อ Active</summary>
        private static void NoticeOnce()
        {
            // Leaving Active resets the marker, so coming back to the same map later prints the
            // notice again.
            if (!Active)
            {
                noticedMap = -1;
                return;
            }
            int map = GameSession.MapId;
            if (noticedMap == map)
                return;
            // If chat does not exist yet, noticedMap stays unchanged, so a later Tick tries the
            // notice again.
            if (RanChatManager.Instance == null)
                return;
            noticedMap = map;
            RanChatManager.PrintSystem(Tr.T("ในศึกนี้ระบบปิดเงาและภาพนวลให้อัตโนมัติเพื่อความลื่น ออกจากแมพแล้วกลับเป็นค่าที่ตั้งไว้"));
        }
    }
}
