/*
 * Watches the frame rate from a per-frame Tick and turns it into three outcomes: a one-time
 * suggestion to switch to the lowest graphics preset, an offer to restore the earlier preset once
 * a war ends, and compact performance reports sent to the server. Tick pauses and resets its
 * counters during loading screens, for a grace period after them, and while the app is capped
 * below LowFps. Two independent windows run on unscaled delta time: two-second windows feed the
 * low-FPS streak, and thirty-second windows feed the report decision, which drains the hitch probe
 * and network counters each time. A report can start a detailed measurement whose result goes out
 * as a second report 61 seconds later.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ตัวช่วยเรื่อง FPS: วัดอัตราเฟรมเงียบ ๆ
    ///   - เฟรมต่ำต่อเนื่อง → เสนอ "ปรับกราฟิกเป็น ต่ำสุด" ให้อัตโนมัติ (กดได้/กดไม่เอา/ไม่ถามอีก)
    ///   - แจ้ง server (ค่า FPS) ครั้งแรกหลังเล่น 60 วินาที และเมื่อเครื่องกระตุก ไม่ถี่กว่าทุก ~2 นาที
    /// </summary>
    public static class RanFpsAdvisor
    {
        // Below this 2-second average a low streak builds toward suggesting the lowest preset.
        public const float LowFps = 20f;
        // Set once the player has declined; never ask again.
        private const string NeverKey = "Ran_FpsAdviseNever";
        /// <summary>
        /// acc and frames hold the time and frame count of the current 2-second window; they are
        /// cleared at each window end and on every reset.
        /// </summary>
        private static float acc;
        private static float graceUntil;          // ช่วงเปลี่ยนฉาก ไม่นับ
        private static int frames;
        private static int lowStreak;             // กี่ช่วง 2 วินาทีติดกันที่ FPS ต่ำ
        private static bool askedThisSession;

        // สถิติทั้งรอบรายงาน (๓๐ วิ): ค่าเฉลี่ย FPS + เฟรมที่ช้าที่สุด
        // baseline = หลัง 60 วินาทีแรกของ session หนึ่งที
        private static float repAcc, repMin = float.MaxValue;
        /// <summary>
        /// Earliest time another non-baseline report may go out; it is set 120 s ahead after each
        /// report.
        /// </summary>
        private static float nextReportAt;
        private static int repFrames;
        /// <summary>
        /// The baseline is sent once while these statics live: by the first 30-second window that
        /// closes at least 60 s after worldSince. It ignores the nextReportAt limit.
        /// </summary>
        private static bool baselineSent;
        /// <summary>
        /// detailArmed, detailAt, detailAvg and detailMin describe a pending detailed measurement;
        /// the window's average and slowest frame are kept so the follow-up report repeats them
        /// alongside the detail text.
        /// </summary>
        private static bool detailArmed;
        /// <summary>
        /// Limits hitch reports with fewer than 20 nearby players to one per 300 s.
        /// </summary>
        private static float nextSoloReportAt;
        private static float detailAt;
        private static float detailAvg;
        private static float detailMin;
        /// <summary>
        /// Set while a war is seen with the lowest preset and a saved earlier preset; only then can
        /// leaving the war trigger the restore offer.
        /// </summary>
        private static bool armedWarEnd;

        public static void Tick()
        {
            // Unscaled time keeps every measurement independent of Time.timeScale.
            float now = Time.unscaledTime;
            // Probe works in any hitch occurrence, not only when FPS is visibly low:
            // worlds full of players hitch in bursts whose window average looks fine.
            RanHitchProbe.EnsureRunning();
            if (RanLoadingScreen.IsShowing)
            {
                RanHitchProbe.ResetWindow();
                // Each loading-screen frame pushes the grace end 8 s ahead, so counting resumes 8
                // s after the last loading frame, with all windows emptied.
                graceUntil = now + 8f;
                acc = 0f; frames = 0; lowStreak = 0;
                repAcc = 0f; repFrames = 0; repMin = float.MaxValue;
                return;
            }
            // Set on the first tick past a loading screen and never moved after that, so the 60 s
            // baseline delay counts from the first entry.
            if (worldSince < 0f) worldSince = now;   // เวลาเริ่มเล่นใน session นี้
            if (now < graceUntil)
            {
                RanHitchProbe.ResetWindow();  // mode switch / object storm is not a stutter
                return;
            }

            // จำกัดเฟรมต่ำกว่า 20 ไว้เอง — ไม่นับไม่รายงาน
            int cap = Application.targetFrameRate;
            // A targetFrameRate of 0 or less means no cap. A cap such as 15 keeps extending a 3 s
            // grace and clearing the windows, so a self-chosen limit produces no prompt or report.
            if (cap > 0 && cap < LowFps)
            {
                graceUntil = now + 3f;
                acc = 0f; frames = 0; lowStreak = 0;
                repAcc = 0f; repFrames = 0; repMin = float.MaxValue;
                RanHitchProbe.ResetWindow();
                return;
            }

            TickWarEnd(now);
            if (RanPerfDetail.Busy)
            {
                // Exceptions from the detail step are swallowed, so the advisor keeps ticking.
                try { RanPerfDetail.Step(); } catch (Exception) { }
            }
            // ผลวัดละเอียดที่เริ่มไว้ตอนรายงาน ส่งตามไปหลัง 61 วินาที
            if (detailArmed && now >= detailAt)
            {
                detailArmed = false;
                string dRes = RanPerfDetail.TakeResult();
                if (!string.IsNullOrEmpty(dRes)) Report(detailAvg, detailMin, false, dRes, "#D");
            }
            float dt = Time.unscaledDeltaTime;
            // Frames of zero length or longer than one second (pauses, resumes) are left out of
            // both windows.
            if (dt <= 0f || dt > 1f) return;

            // ---- เตือน FPS ต่ำ (ทุก 2 วินาที) ----
            acc += dt; frames += 1;
            if (acc >= 2f)
            {
                // For example, 34 frames in 2.05 s is about 16.6 fps, which extends the streak;
                // any window at 20 fps or more resets it. Five low windows in a row (about 10 s)
                // call MaybeAsk and restart the count.
                float fps = frames / acc;
                acc = 0f; frames = 0;
                lowStreak = fps < LowFps ? lowStreak + 1 : 0;
                if (lowStreak >= 5)
                {
                    lowStreak = 0;
                    MaybeAsk(fps);
                }
            }

            // ---- สถิติทั้งรอบรายงาน ----
            repAcc += dt; repFrames += 1;
            // repMin is the slowest single frame expressed as a rate: a 250 ms frame gives 4.
            float instFps = 1f / dt;
            if (instFps < repMin) repMin = instFps;
            if (repAcc >= 30f)
            {
                float avg = repFrames / repAcc;
                bool baseline = !baselineSent && now - worldSince >= 60f;
                // The hitch count is read before TakeWindow is called, and the network counters
                // are reset with every window, reported or not.
                int probeN = RanHitchProbe.WindowHitches;
                string probe = RanHitchProbe.TakeWindow(NetworkManager.MaxQueueDepth);
                NetworkManager.ResetPerfCounters();
                // กระตุกตอนมีผู้เล่นรอบตัว >= 20 คน
                bool denseNow = probeN >= 3 && RemotePlayerManager.Instance != null &&
                    RemotePlayerManager.Instance.PlayerCount >= 20;
                // กระตุกตอนคนน้อย: รายงานได้ไม่ถี่กว่าทุก 5 นาที
                bool soloNow = !denseNow && probeN >= 3 && now >= nextSoloReportAt;
                // A window is reported if it averaged below 25 fps or had 3 or more hitches (dense
                // with 20+ players, solo otherwise and only past the 5-minute limit), once 120 s
                // have passed since the last report. The baseline goes out regardless of that
                // limit.
                if (((avg < 25f || denseNow || soloNow) && now >= nextReportAt) || baseline)
                {
                    if (soloNow) nextSoloReportAt = now + 300f;
                    Report(avg, repMin, baseline, probe);
                    baselineSent = true;
                    nextReportAt = now + 120f;
                    // Begin is given the seconds since worldSince. If it throws, detailArmed stays
                    // false and no follow-up is sent.
                    try { RanPerfDetail.Begin(now - worldSince); detailArmed = true; } catch (Exception) { detailArmed = false; }
                    detailAt = now + 61f;
                    detailAvg = avg; detailMin = repMin;
                }
                // Windows are cleared whether or not a report went out, so each decision covers
                // only the last 30 s.
                RanPerfDetail.ResetWindow();
                repAcc = 0f; repFrames = 0; repMin = float.MaxValue;
            }
        }

        private static bool InWar
        {
            get { return RanPvpClient.WarActive || RanCtiClient.InBattle; }
        }

        // หลังสงครามจบ: ถ้ากราฟิกอยู่ที่ต่ำสุดและมีค่าเดิมเก็บไว้ ถามว่าจะกลับค่าเดิมไหม
        private static void TickWarEnd(float now)
        {
            // The offer needs five continuous seconds out of war: re-entering war clears
            // outOfWarSince, and losing eligibility disarms it entirely. Once shown, armedWarEnd
            // is cleared, so each war end asks once.
            bool eligible = RanGraphicsOptions.CurrentPreset == RanGraphicsOptions.Preset.Lowest
                            && RanGraphicsOptions.HasBefore;
            if (!eligible) { armedWarEnd = false; outOfWarSince = -1f; return; }
            if (InWar) { armedWarEnd = true; outOfWarSince = -1f; return; }
            if (!armedWarEnd) return;
            if (outOfWarSince < 0f) { outOfWarSince = now; return; }   // กันเด้งตอนหลุดชั่วคราว
            if (now - outOfWarSince < 5f) return;
            armedWarEnd = false; outOfWarSince = -1f;
            RanConfirmDialog.Request r = new RanConfirmDialog.Request
            {
                Title = Tr.T("สงครามจบแล้ว"),
                Headline = Tr.T("กลับไปใช้กราฟิกเดิมไหม?"),
                ConfirmLabel = Tr.T("กลับค่าเดิม"),
                OnConfirm = delegate
                {
                    if (RanGraphicsOptions.RestoreBefore())
                        RanHudMobile.Instance?.ShowNotice(Tr.T("คืนค่ากราฟิกเดิมแล้ว"));
                },
            };
            r.Note = Tr.T("กดยกเลิก = ใช้ต่ำสุดต่อ ; คืนเองได้ทุกเมื่อที่ ตั้งค่า > จอภาพ > คืนค่าเดิม");
            r.Line(Tr.T("ตอนสงครามระบบปรับเป็น \"ต่ำสุด\" ไว้ - กดกลับค่าเดิมเพื่อใช้ภาพแบบที่คุณตั้งไว้ก่อนหน้า"));
            RanConfirmDialog.Show(r);
        }

        private static void MaybeAsk(float fps)
        {
            // Asked at most once per session. PlayerPrefs errors are treated as the never flag not
            // being set.
            if (askedThisSession) return;
            // ถ้าปรับเป็นต่ำสุดอยู่แล้ว ถามซ้ำไม่ได้ช่วยอะไร
            if (RanGraphicsOptions.CurrentPreset == RanGraphicsOptions.Preset.Lowest) return;
            try { if (PlayerPrefs.GetInt(NeverKey, 0) == 1) return; } catch { }
            askedThisSession = true;   // เสนอแล้ว ไม่เด้งซ้ำระหว่าง session
            RanConfirmDialog.Request r = new RanConfirmDialog.Request
            {
                Title = Tr.T("เครื่องกระตุก"),
                Headline = Tr.T("แนะนำปรับกราฟิกเป็น \"ต่ำสุด\""),
                ConfirmLabel = Tr.T("ปรับเลย"),
                SuggestLabel = Tr.T("ไม่ต้องถามอีก"),
                OnSuggest = delegate
                {
                    // Storing 1 under NeverKey makes every later MaybeAsk return early, in later
                    // sessions too.
                    try { PlayerPrefs.SetInt(NeverKey, 1); PlayerPrefs.Save(); } catch { }
                },
                OnConfirm = delegate
                {
                    RanGraphicsOptions.ApplyPreset(RanGraphicsOptions.Preset.Lowest);
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ปรับกราฟิกเป็นต่ำสุดแล้ว - คืนค่าเดิมได้ที่ ตั้งค่า > จอภาพ"));
                },
                Note = Tr.T("คืนค่าเดิมได้ทุกเมื่อที่ ตั้งค่า > จอภาพ > คืนค่าเดิม (สงครามจบระบบจะถามให้)")
            };
            r.Line(Tr.F("ตอนนี้เครื่องของคุณเล่นได้ประมาณ {0} FPS", Mathf.RoundToInt(fps)));
            r.Line(Tr.T("ต่ำสุด = ลดความละเอียด ปิดเงา เอฟเฟกต์เฉพาะของตัวเอง และคนอื่นแสดงแบบไม่ใส่ชุด - ยังเห็นผู้เล่นทุกคนเหมือนเดิม"));
            RanConfirmDialog.Show(r);
        }

        /// <summary>
        /// -1 means no play start recorded yet (worldSince) or no exit from war being timed
        /// (outOfWarSince).
        /// </summary>
        private static float worldSince = -1f;
        private static float outOfWarSince = -1f;
        /// <summary>
        /// Builds an 11-byte header followed by the device model and probe text as UTF-8 and sends
        /// it as one packet; any exception is dropped.
        /// </summary>
        private static void Report(float avg, float min, bool baseline, string probe, string modelOverride = null)
        {
            try
            {
                if (NetworkManager.Instance == null) return;
                int pop = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.PlayerCount : 0;
                // ชื่อรุ่นเครื่อง + probe รวมไม่เกิน ~118 ไบต์
                string model = modelOverride ?? (SystemInfo.deviceModel ?? "");
                // The model is cut to 60 chars and '|' becomes '/', while a probe longer than 100
                // chars is dropped entirely. The model then loses trailing chars until its UTF-8
                // byte count plus the probe's char count is at most 118; a 50-byte model with a
                // 90-char probe is cut to 28 bytes.
                if (model.Length > 60) model = model.Substring(0, 60);
                if (probe == null) probe = "";
                if (probe.Length > 100) probe = "";
                model = model.Replace('|', '/');
                while (model.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(model) + probe.Length > 118)
                    model = model.Substring(0, model.Length - 1);
                byte[] mb = System.Text.Encoding.UTF8.GetBytes(model + probe);
                byte[] buf = new byte[11 + mb.Length];
                int o = 0;
                // Header order: average fps times 10 (23.4 becomes 234), slowest frame rounded (0
                // when none was measured), player count, then the preset, effect level and flags
                // bytes, then the text length. Each 16-bit field is clamped to 0..30000.
                Put16(buf, ref o, Mathf.Clamp(Mathf.RoundToInt(avg * 10f), 0, 30000));
                Put16(buf, ref o, Mathf.Clamp(Mathf.RoundToInt(min == float.MaxValue ? 0f : min), 0, 30000));
                Put16(buf, ref o, Mathf.Clamp(pop, 0, 30000));
                buf[o++] = (byte)RanGraphicsOptions.CurrentPreset;
                buf[o++] = (byte)RanFxLevel.Current;
                // Bit 0 marks the baseline; bits 1-2 hold the skill effect option masked to two
                // bits.
                int flags = (baseline ? 1 : 0) | ((int)RanSkillFxOption.Current & 3) << 1;   // บิต 1-2: ปุ่มสกิล
                if (RanGameOptions.StripOthers) flags |= 8;  // บิต 3: ถอดชุด/อาวุธคนอื่น
                buf[o++] = (byte)flags;
                Put16(buf, ref o, mb.Length);
                Buffer.BlockCopy(mb, 0, buf, o, mb.Length);
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9736u, buf));
            }
            catch (Exception) { /* รายงาน best-effort */ }
        }

        private static void Put16(byte[] b, ref int o, int v)
        {
            // Writes the low byte then the high byte and advances o by 2; callers clamp to 30000,
            // so nothing needs more than 16 bits.
            b[o++] = (byte)(v & 0xFF);
            b[o++] = (byte)((v >> 8) & 0xFF);
        }
    }
}
