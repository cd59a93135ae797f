/*
 * Holds the party question-box pickup option (Enabled) and a member-side red Alarm flag, and
 * raises Changed whenever either may have moved so the HUD can redraw. Hook subscribes once to
 * party changes, and a new party id resets the state to enabled with no alarm. Toggle flips the
 * option locally and, for the master, sends request 9193 carrying the party id and flag. HandleBrd
 * applies the 9194 broadcast for the current party. BlocksUse and BlocksPickup gate question items
 * on map 222, and BlocksPickup also gates ground boxes while the option is off.
 */
using System;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    // ตัวเลือกการเก็บกล่องปริศนา (q) ของปาร์ตี้
    //   เปิด = เก็บกล่องได้   ปิด = กันเก็บกล่อง
    // หัวหน้าส่ง 9193 (PARTY_QBOX_OPTION_SREQ) → server ตอบ 9194
    // (PARTY_QBOX_OPTION_BRD) กระจายทุกสมาชิก — ทุกคนฟัง brd แล้ว
    // Changed ให้ HUD
    //  * หัวหน้าหรือคนที่ไม่อยู่ในปาร์ตี้ สลับได้เสมอ
    //  * สมาชิกสลับเองไม่ได้
    public static class RanQBoxOption
    {
        // party id ของชุดที่เราผูกไว้ — เปลี่ยนปาร์ตี้แล้วคืนสถานะเริ่มต้น
        private static int lastPartyId;
        /// <summary>
        /// Guards Hook so the party listener is added only once, even though Toggle and HandleBrd
        /// both call Hook on every use.
        /// </summary>
        private static bool hooked;

        public static bool Enabled { get; private set; } = true;

        // true = สมาชิกที่สถานะถูกหัวหน้าเปลี่ยน (ป้ายแดง)
        public static bool Alarm { get; private set; } = false;

        public static event Action Changed;

        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            RanPartyClient.Changed += OnPartyChanged;
        }

        private static void OnPartyChanged()
        {
            // Only a different party id resets the state, so other party updates within the same
            // party keep the current option.
            if (RanPartyClient.PartyId == lastPartyId) return;
            lastPartyId = RanPartyClient.PartyId;
            Enabled = true; Alarm = false; Changed?.Invoke();
        }

        // host-local — true = สลับสถานะแล้ว (หัวหน้าส่งคำขอ 9193)
        public static bool Toggle()
        {
            Hook();
            // A non-master member cannot toggle. The alarm is still cleared and Changed fired so
            // the HUD refreshes, and false is returned.
            if (RanPartyClient.InParty && !RanPartyClient.IsMaster)
            {
                Alarm = false; Changed?.Invoke();
                return false;
            }
            // The flip happens locally before any reply. Outside a party nothing is sent, so the
            // change stays local.
            Enabled = !Enabled;
            Alarm = false;
            if (RanPartyClient.IsMaster &&
                NetworkManager.Instance != null)
            {
                // Payload layout: bytes 0–3 hold the party id in BitConverter's machine byte
                // order, and byte 4 holds the flag. For example, enabling gives p[4] = 1.
                byte[] p = new byte[5];
                System.BitConverter.GetBytes(
                    RanPartyClient.PartyId).CopyTo(p, 0);
                p[4] = (byte)(Enabled ? 1 : 0);
                NetworkManager.Instance.SendData(
                    PacketHandler.CreatePacket(
                        9193u,
                        p));
            }
            Changed?.Invoke();
            return true;
        }

        // host-local — ฟัง 9194 → Changed ให้ HUD
        public static void HandleBrd(byte[] p)
        {
            Hook();
            if (p == null || p.Length < 5) return;
            // Broadcasts for any other party id are ignored.
            if (BitConverter.ToInt32(p, 0) != RanPartyClient.PartyId)
                return;
            bool en = p[4] != 0;
            // The alarm is raised only for a member whose value actually changed; the master and
            // players outside a party never see it.
            if (en != Enabled &&
                RanPartyClient.InParty && !RanPartyClient.IsMaster)
                Alarm = true;
            Enabled = en;
            Changed?.Invoke();
        }

        // บัฟหมด: ถ้าปิดอยู่และเราสลับได้ ให้เปิดกลับ
        // return: true → เปิดกลับแล้ว
        public static bool ReleaseOnBuffEnd()
        {
            if (Enabled) return false;   // เปิดอยู่แล้ว ไม่ต้องทำ
            if (RanPartyClient.InParty && !RanPartyClient.IsMaster)
                return false;            // สมาชิกสลับเองไม่ได้

            // Here Toggle flips disabled to enabled, so returning Enabled reports true on success.
            Toggle();
            return Enabled;
        }

        // host-local — ล้างป้ายแดง
        public static void ClearAlarm()
        {
            // Skips the event when there is nothing to clear.
            if (!Alarm) return;
            Alarm = false; Changed?.Invoke();
        }

        // ไอเทม q ใช้ไม่ได้ในแมพไฟฟ้า (map id 222)
        public static string ElectricMapQBoxMsg =>
            Tr.Pick(
                "ใช้กล่องนี้ในแมพไฟฟ้าไม่ได้",
                "This box cannot be used on the Electric map.");

        // ไอเทม q: ใช้ไม่ได้ในแมพไฟฟ้า ไม่ว่าตัวเลือกจะเปิดหรือปิด
        public static bool BlocksUse(RanItemTable.Item item,
            out string why)
        {
            why = null;
            if (item == null || !item.IsQuestionItem) return false;
            // The Enabled option is not consulted, so question items stay blocked on this map
            // whether it is on or off.
            if (RanUnityClient.Network.GameSession.MapId != 222)
                return false;
            why = ElectricMapQBoxMsg; return true;
        }

        // กันเก็บกล่อง q บนพื้น: ในแมพไฟฟ้าเสมอ หรือเมื่อตัวเลือกปิดอยู่
        public static bool BlocksPickup(int dropId, out string why)
        {
            why = null;
            // The map check comes first, so a question box on map 222 gets the electric-map
            // message even while the option is off.
            if (RanUnityClient.Network.GameSession.MapId == 222 &&
                RanGroundDrops.Instance != null &&
                RanGroundDrops.Instance.IsQuestionBox(dropId))
            {
                why = ElectricMapQBoxMsg; return true;
            }
            if (Enabled) return false;
            var d = RanGroundDrops.Instance;
            if (d == null || !d.IsQuestionBox(dropId)) return false;
            // When the option is off, the message text comes from the game text table rather than
            // from Tr.Pick.
            why = RanGameText.Get("QBOX_OPTION_DISABLE_MSG");
            return true;
        }
    }
}
