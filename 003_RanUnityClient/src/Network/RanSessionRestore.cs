/*
 * Saves client-side state just before a reconnect tears down the session, and reapplies it once
 * the same character is back. The state is whether the auto bot was running, with its anchor, and
 * the player's own stall listing. Capture stops the bot and clears the local stall. Forget disarms
 * the saved state. OnBackInWorld restores at most once per capture, running a coroutine on a
 * persistent Host: it waits up to 30 seconds for the world, restarts the bot, then either finds
 * the stall still open or re-registers items still in the bag and reopens the stall when a
 * time-limited license is there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// เอาสถานะที่ฝั่งเรารู้เอง (บอท ร้าน) ไปใส่คืนหลังต่อสายใหม่
    /// </summary>
    /// <remarks>
    /// จดไว้ก่อนตัดสาย แล้วพอกลับเข้าโลกตัวละครเดิมได้ ก็เปิดบอทต่อ และเปิดร้านเดิมคืน
    /// ถ้าเซิร์ฟปิดร้านไปแล้ว
    /// </remarks>
    public static class RanSessionRestore
    {
        /// <summary>
        /// One row per unsold slot with a nonzero item guid: guid, price and count, in slot order.
        /// </summary>
        static readonly List<(long guid, long price, int num)> stallRows = new List<(long, long, int)>();
        static string stallTitle = string.Empty;

        /// <summary>
        /// เรียกก่อนตัด session เก่า
        /// </summary>
        public static void Capture()
        {
            // armed and chaNum decide later whether OnBackInWorld restores anything, and for which
            // character.
            armed = true;
            chaNum = GameSession.ChaNum;

            botWasRunning = RanBotSettings.Running;
            botAnchorKept = false;
            if (botWasRunning)
            {
                RanAutoBot bot = RanAutoBot.Instance;
                // An anchor is saved only in modes that return to it; botAnchorKept records
                // whether TryGetAnchor supplied one.
                if (bot != null && RanBotSettings.ReturnToAnchor && !RanBotSettings.WholeMap && !RanBotSettings.StandStill)
                    botAnchorKept = bot.TryGetAnchor(out botAnchor, out botAnchorMap, out botNextCheckAt);

                // The bot is switched off and stopped before the world is torn down; RestoreBot
                // turns it back on.
                RanBotSettings.Running = false;
                RanAutoBot.Instance?.Stop();
                RanHudMobile.Instance?.PaintAuto();
            }

            stallWasOpen = RanMarketClient.MyStallOpen;
            stallWasOffline = RanMarketClient.MyStallOffline;
            stallTitle = RanMarketClient.MyTitle;
            // Cleared on every capture so rows from an earlier drop never carry over.
            stallRows.Clear();
            if (stallWasOpen)
            {
                foreach (RanMarketClient.SaleSlot slot in RanMarketClient.MySlots)
                {
                    if (slot == null || slot.Sold) continue;
                    if (slot.Item.Guid == 0) continue;
                    stallRows.Add((slot.Item.Guid, slot.Price, slot.Number));
                }
            }
            // The local stall is cleared, so MyStallOpen turning true again during RestoreStall
            // shows the server still has the stall.
            RanMarketClient.ForgetMyStall();

            Debug.LogWarning($"[Reconnect] จดสถานะก่อนหลุด: บอท={botWasRunning} " +
                             $"ร้าน={stallWasOpen} (พรีเมียม={stallWasOffline}, {stallRows.Count} ชิ้น)");
        }

        /// <summary>ยกเลิก ไม่ใช่การต่อสำเร็จ</summary>
        public static void Forget()
        {
            // Disarming is enough to stop a restore; the other saved values are overwritten by the
            // next Capture.
            armed = false;
            botAnchorKept = false;
            stallRows.Clear();
        }

        static bool armed;
        static int chaNum;

        static bool botWasRunning;
        static bool botAnchorKept;
        static Vector3 botAnchor;
        static int botAnchorMap;
        static double botNextCheckAt;

        static bool stallWasOpen;
        static bool stallWasOffline;

        /// <summary>
        /// เรียกจาก <see cref="RanReconnect"/> เมื่อต่อสำเร็จ
        /// </summary>
        /// <remarks>
        /// รอให้โลกใหม่พร้อมก่อน แล้วค่อยคืนบอทและร้าน
        /// </remarks>
        public static void OnBackInWorld()
        {
            if (!armed) return;
            // Disarmed before the character check, so a mismatch also discards the saved state.
            armed = false;

            // A different character after reconnecting gets neither the bot nor the stall of the
            // previous one.
            if (GameSession.ChaNum != chaNum) return;

            // The Host is created lazily and persists, because the static class has no
            // MonoBehaviour to run coroutines on.
            if (host == null)
            {
                GameObject go = new GameObject("SessionRestore");
                UnityEngine.Object.DontDestroyOnLoad(go);
                host = go.AddComponent<Host>();
            }
            host.Run(Restore());
        }

        const float WorldReadyTimeout = 30f;
        const float StallResumeGrace = 6f;

        static Host host;

        sealed class Host : MonoBehaviour
        {
            Coroutine running;

            public void Run(IEnumerator routine)
            {
                // A new restore stops one still running, so two restores never register the stall
                // twice.
                if (running != null) StopCoroutine(running);
                running = StartCoroutine(routine);
            }
        }

        static IEnumerator Restore()
        {
            // รอฉากใหม่มี mob และ HUD จริง ๆ ก่อน
            float until = Time.unscaledTime + WorldReadyTimeout;
            // Waits until the world is ready or 30 seconds pass; after the timeout the restore
            // goes ahead anyway.
            while (Time.unscaledTime < until && !WorldReady())
                yield return null;
            // One extra frame after readiness before the bot and stall are touched.
            yield return null;

            RestoreBot();
            // Yielding the nested enumerator makes Unity run RestoreStall to its end inside this
            // coroutine.
            yield return RestoreStall();
        }

        static bool WorldReady()
        {
            WorldNet net = WorldNet.Instance;
            // Ready means a world with at least one mob, an empty spawn queue and an existing HUD.
            return net != null
                && net.MobCount > 0
                && net.SpawnQueueDrained
                && RanHudMobile.Instance != null;
        }

        // ---------------------------------------------------------------- บอท

        static void RestoreBot()
        {
            if (!botWasRunning) return;

            if (RanAutoBot.Instance == null)
            {
                Debug.LogWarning("[Reconnect] ไม่มี RanAutoBot ในโลกใหม่ - ไม่เปิดบอทต่อ");
                return;
            }

            // Settings are synced before Running is set, so the bot starts with current settings.
            RanBotSettings.Sync();
            RanBotSettings.Running = true;

            // ใช้จุดสมอเดิมเฉพาะเมื่อยังอยู่แผนที่เดิม
            bool resumeAtAnchor = botAnchorKept && botAnchorMap == GameSession.MapId
                && RanBotSettings.ReturnToAnchor && !RanBotSettings.WholeMap && !RanBotSettings.StandStill;
            // The anchor is consumed here, so it is used at most once.
            botAnchorKept = false;

            if (resumeAtAnchor)
                RanAutoBot.Instance.BeginAt(botAnchor, botNextCheckAt);
            else
                RanAutoBot.Instance.Begin();

            RanHudMobile.Instance?.PaintAuto();
            RanBotSettings.Touch();
            RanChatManager.PrintSystem(Tr.T("เปิดออโต้ต่อจากก่อนสายหลุดให้แล้ว"));
        }

        // ---------------------------------------------------------------- ร้าน

        static IEnumerator RestoreStall()
        {
            if (!stallWasOpen) yield break;

            // รอสักครู่ เผื่อเซิร์ฟยังเปิดร้านเดิมไว้ให้อยู่
            float until = Time.unscaledTime + StallResumeGrace;
            while (Time.unscaledTime < until && !RanMarketClient.MyStallOpen) yield return null;

            if (RanMarketClient.MyStallOpen)
            {
                RanChatManager.PrintSystem(Tr.T("ร้านของคุณยังเปิดขายอยู่เหมือนเดิม"));
                yield break;
            }

            int resent = 0;
            // Rows are sent one per frame, in the order they were captured.
            foreach ((long guid, long price, int num) row in stallRows)
            {
                // Items no longer in the bag are skipped, and resent counts only the rows that were
                // sent.
                if (!InBag(row.guid)) continue;
                RanMarketClient.SendRegItem(row.guid, row.price, row.num);
                resent++;
                yield return null;
            }

            // The title is sent only when at least one item was re-registered and a title was
            // saved.
            if (resent > 0 && !string.IsNullOrEmpty(stallTitle))
                RanMarketClient.SendTitle(0L, stallTitle);

            // เปิดต่อได้เฉพาะเมื่อมีใบอนุญาตแบบจำกัดเวลาในกระเป๋า
            long license = TimedLicenseGuid();
            if (resent > 0 && license != 0)
            {
                // One more frame after the title before the open request.
                yield return null;
                RanMarketClient.SendOpen(license);
                RanChatManager.PrintSystem(Tr.F("เปิดร้าน \"{0}\" ต่อให้แล้วหลังต่อเน็ตใหม่", stallTitle));
            }
            else
            {
                // With no usable license the listing stays registered but closed, and the player
                // is told whether any items were re-registered.
                RanChatManager.PrintSystem(resent > 0
                    ? Tr.T("ร้านปิดลงตอนสายหลุด (ใบอนุญาตแบบครั้งเดียวถูกใช้ไปแล้ว) ของทุกชิ้นยังอยู่ในกระเป๋า และตั้งรายการขายเดิมไว้ให้แล้ว กดเปิดร้านด้วยใบใหม่ได้เลย")
                    : Tr.T("ร้านปิดลงตอนสายหลุด ของทุกชิ้นยังอยู่ในกระเป๋า"));
                RanHudMobile.Instance?.ShowNotice(Tr.T("ร้านปิดลงตอนสายหลุด"));
            }
        }

        static bool InBag(long guid)
        {
            // Linear scan of the bag by item guid.
            foreach (GameSession.OwnedItem it in GameSession.Bag)
                if (it.Guid == guid) return true;
            return false;
        }

        static long TimedLicenseGuid()
        {
            // Returns the first matching item in bag order; 0 means none was found, matching the
            // zero guid skipped in Capture.
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item meta = RanItemTable.Get(it.MainId, it.SubId);
                if (meta != null && meta.IsPrivateMarketLicense && meta.IsTimeLimit)
                    return it.Guid;
            }
            return 0;
        }
    }
}
