/*
 * Times each frame and splits it into phases, using two hidden components that run first and last
 * in the frame, then adds the results to totals that are reported and cleared once per window.
 * EnsureRunning creates those components once. During a frame, callers wrap work in Begin/End,
 * report receive handlers through NotePacket and call MidUpdateMark from Update. At the next
 * Update start, FrameStart closes the frame: it checks the timestamps, adds the phase and bucket
 * costs to the window totals and records hitches. TakeWindow turns the totals into a single text
 * row and clears them. All state is static and is read and written from the component callbacks.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// World-frame hitch + update/load/send attribution for telemetry.
    ///
    /// Early (DefaultExecutionOrder -32000): Frame = INTERVAL between Update STARTS
    /// (= Time.deltaTime). Late (DefaultExecutionOrder 32000) marks the end of
    /// Update and LateUpdate, so a frame splits into Update, the gap before
    /// LateUpdate, LateUpdate and the rest.
    ///
    /// Pause and focus changes skip the frame in flight, as does every frame
    /// while targetFrameRate is below 20.
    /// </summary>
    public static class RanHitchProbe
    {
        /// <summary>
        /// Hitch count since the last ResetWindow or TakeWindow.
        /// </summary>
        public static int WindowHitches { get { return hitches; } }
        public static bool Enabled = true;

        // Window row: |<version> h w U/A/L/R n/d/l/x g m k K t o, where m is
        // the mean of the four frame phases in ms.
        public const int Version = 6;

        // ---- public marks ---------------------------------------------------
        /// <summary>Cost buckets for Begin/End.</summary>
        public const int Net = 0, Dress = 1, Load = 2, Fx = 3;
        const int Buckets = 4;

        /// <summary>
        /// A frame whose Update-to-Update interval reaches 0.1 s counts as a hitch; 1 s or more
        /// also counts as a long frame.
        /// </summary>
        public const float HitchSeconds = 0.100f;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, e.g. 10,000,000 ticks per second gives 0.0001
        /// ms per tick.
        /// </summary>
        readonly static double TickMs = 1000.0 / Stopwatch.Frequency;
        // ---- per-frame accumulation -----------------------------------------
        static readonly long[] cur = new long[4];        // ticks
        static readonly int[] curN = new int[4];
        static int gcAtFrame = -1;
        static bool gcOk = true;

        /// <summary>
        /// While set, FrameStart drops the frame it is closing instead of adding it to the window.
        /// </summary>
        static bool skipFrame = true; // first frame after enable: no datum
        static long tFrame, tUpdEnd, tLateBegin, tLateEnd;
        static bool midSeen, midOk;

        // ---- window aggregates ----------------------------------------------
        static int frames, validFrames, hitches, longFrames;
        static int gcAll, gcHitch, dressAll, dressHitch;
        static long sumU, sumA, sumL, sumR;          // valid-frame totals
        static long hitchTicks, hU, hA, hL, hR;
        static readonly long[] hB = new long[4];
        /// <summary>
        /// With SlowPacketMs at 1.0, this is Frequency/1000 ticks, so handlers under one
        /// millisecond are ignored.
        /// </summary>
        static readonly long SlowPacketTicks = (long)(SlowPacketMs * Stopwatch.Frequency / 1000.0);
        const int CurPkMax = 12, HitchPkMax = 24;
        static readonly uint[] curPkType = new uint[CurPkMax], hitchPkType = new uint[HitchPkMax];
        static readonly long[] curPkTicks = new long[CurPkMax], hitchPkTicks = new long[HitchPkMax];
        static int curPkN, hitchPkN;
        static long worstTicks;
        static char worstPhase = '?';
        static int worstDress, worstLoad, worstGc;
        static uint worstPkType;
        static long worstPkTicks;

        // ---- packet-local cost (completed receive handler duration) ---------
        /// <summary>Inbound dispatches costing at least this much are tallied
        /// per message type within the current frame.</summary>
        public const double SlowPacketMs = 1.0;
        /// <summary>
        /// Adds ticks to an existing entry of the same type, otherwise appends one. When the table
        /// is full, the last slot is relabelled type 0 and gathers all further overflow, together
        /// with whatever it already held.
        /// </summary>
        static void AddPk(uint[] types, long[] ticks, ref int n, int max,
            uint type, long t)
        {
            for (int i = 0; i < n; i++)
                if (types[i] == type) { ticks[i] += t; return; }
            if (n < max) { types[n] = type; ticks[n] = t; n++; }
            else { types[max - 1] = 0u; ticks[max - 1] += t; }
        }

        /// <summary>
        /// Only handlers at or above the slow threshold are kept. The window's single worst packet
        /// is tracked directly, whether or not its frame becomes a hitch.
        /// </summary>
        public static void NotePacket(uint msgType, long ticks)
        {
            if (ticks < SlowPacketTicks) return;
            AddPk(curPkType, curPkTicks, ref curPkN, CurPkMax, msgType, ticks);
            if (ticks > worstPkTicks) { worstPkTicks = ticks; worstPkType = msgType; }
        }

        /// <summary>
        /// Returns the start timestamp to pass to End.
        /// </summary>
        public static long Begin() { return Stopwatch.GetTimestamp(); }

        /// <summary>
        /// The bucket must be Net, Dress, Load or Fx (0–3), because the arrays hold four entries.
        /// Nested or repeated calls within a frame add up.
        /// </summary>
        public static void End(int bucket, long startedAt)
        {
            cur[bucket] += Stopwatch.GetTimestamp() - startedAt;
            curN[bucket] += 1;
        }

        /// Marks that the middle of Update was reached this frame; frames
        /// without this mark are not split into phases.
        public static void MidUpdateMark() { midSeen = true; }

        // ---- host -----------------------------------------------------------
        static GameObject host;

        /// <summary>Creates the hidden host object once; disables the probe
        /// if that fails.</summary>
        public static void EnsureRunning()
        {
            if (!Enabled || host != null) return;
            try
            {
                host = new GameObject("RanHitchProbe");
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host); // survives scene loads
                host.AddComponent<Early>();
                host.AddComponent<Late>();
            }
            catch (Exception) { Enabled = false; }
        }

        /// <summary>
        /// The most negative order makes this Update the first of the frame, so its timestamp marks
        /// the frame start. Its LateUpdate likewise marks the beginning of the LateUpdate phase.
        /// </summary>
        [DefaultExecutionOrder(-32000)]
        sealed class Early : MonoBehaviour
        {
            void Update()
            {
                if (Enabled) FrameStart();
            }
            void LateUpdate()
            {
                tLateBegin = Stopwatch.GetTimestamp();
            }
            /// <summary>
            /// A pause or focus change makes the open frame's length meaningless, so it is dropped.
            /// </summary>
            void OnApplicationPause(bool paused) { skipFrame = true; }
            void OnApplicationFocus(bool focus) { skipFrame = true; }
        }

        /// <summary>
        /// The most positive order runs this last in both Update and LateUpdate, so it marks the
        /// end of each phase.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        sealed class Late : MonoBehaviour
        {
            void Update()
            {
                tUpdEnd = Stopwatch.GetTimestamp();
                // Captures whether MidUpdateMark ran before Update ended. FrameStart clears
                // midSeen, so marks set later are not counted.
                midOk = midSeen;
            }
            void LateUpdate()
            {
                tLateEnd = Stopwatch.GetTimestamp();
            }
        }

        // ---- window reset ---------------------------------------------------
        public static void ResetWindow()
        {
            frames = validFrames = hitches = longFrames = gcAll = gcHitch =
                dressAll = dressHitch = 0;
            sumU = sumA = sumL = sumR = hitchTicks = hU = hA = hL = hR = 0;
            for (int i = 0; i < 4; i++) hB[i] = 0;
            worstTicks = 0; worstPhase = '?'; worstGc = worstLoad = worstDress = 0;
            hitchPkN = 0;
            curPkN = 0; worstPkTicks = 0; worstPkType = 0;
            // The frame in flight began before the reset, so it is dropped rather than counted in
            // the new window.
            skipFrame = true; // window boundary discards the in-flight frame
        }

        static int GcCount()
        {
            // After one failure the GC count is reported as -1 and never queried again.
            if (!gcOk) return -1;
            try { return GC.CollectionCount(0); }
            catch (Exception) { gcOk = false; return -1; }
        }

        /// <summary>Closes the previous frame, measured from Update START to
        /// Update START (the engine's own Time.deltaTime definition), and
        /// opens the next one.</summary>
        static void FrameStart()
        {
            long now = Stopwatch.GetTimestamp();
            int gc = GcCount();

            // tFrame is zero only before the first FrameStart, so the very first call just opens a
            // frame.
            if (!skipFrame && tFrame != 0)
            {
                long frame = now - tFrame;
                // Phases are split only when every mark came in order. A missing Late pass leaves
                // a zero timestamp and makes the frame invalid. Example: a frame starts at
                // tFrame=0, Update ends at 4, LateUpdate runs from 5 to 7, and the next start is
                // at 20, giving u=4, a=1, l=2, r=13.
                bool valid = midOk && tUpdEnd >= tFrame && tLateBegin >= tUpdEnd &&
                             tLateEnd >= tLateBegin && now >= tLateEnd;
                long u = 0, a = 0, l = 0, r = 0;
                if (valid)
                {
                    u = tUpdEnd - tFrame;
                    a = tLateBegin - tUpdEnd;
                    l = tLateEnd - tLateBegin;
                    r = now - tLateEnd;
                }
                // A negative difference is clamped to 0, and so is an unavailable count of -1, so
                // one GC failure does not skew totals.
                int gcF = (gc >= 0 && gcAtFrame >= 0) ? Math.Max(0, gc - gcAtFrame) : 0;

                frames++;
                if (valid) { validFrames++; sumU += u; sumA += a; sumL += l; sumR += r; }
                gcAll += gcF;
                dressAll += curN[Dress];

                bool hitch = (double)frame / Stopwatch.Frequency >= HitchSeconds;
                if (hitch)
                {
                    hitches++;
                    if ((double)frame / Stopwatch.Frequency >= 1.0) longFrames++;
                    hitchTicks += frame;
                    if (valid) { hU += u; hA += a; hL += l; hR += r; }
                    for (int i = 0; i < 4; i++) hB[i] += cur[i];
                    gcHitch += gcF;
                    dressHitch += curN[Dress];
                    // Copies this frame's slow packets into the window's hitch table, merging
                    // entries of the same type.
                    for (int k = 0; k < curPkN; k++)
                        AddPk(hitchPkType, hitchPkTicks, ref hitchPkN, HitchPkMax,
                              curPkType[k], curPkTicks[k]);
                    if (frame > worstTicks)
                    {
                        worstTicks = frame;
                        // Ties favour the earlier phase, e.g. u=5, a=5, l=3, r=1 gives 'U'. An
                        // invalid frame gets '?'.
                        worstPhase = !valid ? '?'
                            : (u >= a && u >= l && u >= r ? 'U'
                            : (a >= l && a >= r ? 'A' : (l >= r ? 'L' : 'R')));
                        worstDress = curN[Dress];
                        worstLoad = curN[Load];
                        worstGc = gcF;
                    }
                }
            }

            int tr = Application.targetFrameRate;
            // Decides whether the next frame is skipped. A target of 0 or below (no cap) is
            // measured; caps from 1 to 19 fps are not.
            skipFrame = tr > 0 && tr < 20;
            curPkN = 0;

            tFrame = now; tLateBegin = tLateEnd = 0; tUpdEnd = 0;
            midOk = midSeen = false;
            gcAtFrame = gc;
            for (int i = 0; i < 4; i++) { cur[i] = 0; curN[i] = 0; }
        }

        /// <summary>
        /// Rounded percentage capped at 100, e.g. 30 of 120 gives 25. A zero whole gives 0.
        /// </summary>
        static int Pct(long part, long whole)
        {
            return whole > 0 ? (int)Math.Min(100.0, Math.Round(part * 100.0 / whole)) : 0;
        }

        // ---- window report --------------------------------------------------
        public static string TakeWindow(int maxQueueDepth)
        {
            // With nothing to report, the window is still cleared so stale totals don't carry
            // over.
            if (!Enabled || host == null || frames == 0)
            {
                ResetWindowKeepFrame();
                return "";
            }
            try
            {
                var sb = new StringBuilder(96);
                sb.Append('|').Append(Version);
                sb.Append(" h").Append(hitches).Append('/').Append(longFrames);
                // The worst hitch in milliseconds, capped at four digits and followed by its
                // dominant phase letter.
                sb.Append(" w").Append((int)Math.Min(9999, worstTicks * TickMs))
                  .Append(worstPhase);
                sb.Append(" U").Append(Pct(hU, hitchTicks)).Append('A').Append(Pct(hA, hitchTicks))
                  .Append('L').Append(Pct(hL, hitchTicks)).Append('R').Append(Pct(hR, hitchTicks));
                sb.Append(" n").Append(Pct(hB[Net], hitchTicks)).Append('d').Append(Pct(hB[Dress], hitchTicks))
                  .Append('l').Append(Pct(hB[Load], hitchTicks)).Append('x').Append(Pct(hB[Fx], hitchTicks));
                sb.Append(" g").Append(gcOk ? gcAll : -1).Append('/').Append(gcHitch);
                // Dividing by at least 1 keeps the means at 0 when no frame was valid.
                int den = Math.Max(1, validFrames);
                sb.Append(" m").Append((int)Math.Round(sumU * TickMs / den))
                  .Append('.').Append((int)Math.Round(sumA * TickMs / den))
                  .Append('.').Append((int)Math.Round(sumL * TickMs / den))
                  .Append('.').Append((int)Math.Round(sumR * TickMs / den));
                if (hitchPkN > 0)
                {
                    uint mt = 0, mt2 = 0;
                    long mx = 0, mx2 = 0;
                    // One pass keeps the two largest packet types by ticks. A new maximum moves
                    // the old one down to second.
                    for (int i = 0; i < hitchPkN; i++)
                        if (hitchPkTicks[i] > mx) { mt2 = mt; mx2 = mx; mt = hitchPkType[i]; mx = hitchPkTicks[i]; }
                        else if (hitchPkTicks[i] > mx2) { mt2 = hitchPkType[i]; mx2 = hitchPkTicks[i]; }
                    sb.Append(" k").Append(mt).Append(':').Append(Pct(mx, hitchTicks));
                    if (mx2 > 0) sb.Append(',').Append(mt2).Append(':').Append(Pct(mx2, hitchTicks));
                }
                if (worstPkTicks > 0)
                    sb.Append(" K").Append(worstPkType).Append(':')
                      .Append((int)Math.Min(9999, worstPkTicks * TickMs));
                sb.Append(" t").Append(Application.targetFrameRate);
                // Prints 1 when at least 95% of frames were valid, e.g. 95 of 100 gives 9500 >=
                // 9500.
                sb.Append(" o").Append(validFrames * 100 >= frames * 95 ? 1 : 0);
                ResetWindowKeepFrame();
                return sb.ToString();
            }
            catch (Exception) { ResetWindowKeepFrame(); return ""; }
        }

        /// <summary>
        /// Unlike ResetWindow, this keeps the current frame's skip flag, so taking a report does
        /// not discard the frame in flight.
        /// </summary>
        static void ResetWindowKeepFrame()
        {
            bool s = skipFrame;
            ResetWindow();
            skipFrame = s;
        }
    }
}
