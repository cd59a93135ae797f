/*
 * Works out how far the main camera can see on the ground around the local player at head height,
 * and reports that distance to the server. It also tells callers whether a world position is near
 * the player or inside the camera frustum. Tick measures at most once per half second of unscaled
 * time. It sends only when the all flag flips, nothing has been sent yet, an early resend is due,
 * the reach changes enough, or a keep-alive is due. ResetReport clears the sent state so the next
 * measuring Tick sends at once.
 */
using System;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.Player;

namespace RanUnityClient.World
{
    public static class RanScreenView
    {
        public static bool ReportEnabled = true;
        public static bool DressOnScreenOnly = true;
        public const float MaxReach = 300f;
        private const float MeasureEvery = 0.5f;
        private const float KeepAliveSeconds = 20f;

        public static bool WarViewExact => true;
        public static int OffscreenShells { get; internal set; }

        public static float HeadRoom = 28f;
        public static float ReachMargin = 25f;
        public static float NearAlways = 100f;
        public static float FrustumMargin = 40f;
        public static float ShrinkHoldSeconds = 2f;

        public static float CurrentReach { get; private set; } = MaxReach;
        public static float SentReach { get; private set; } = -1f;
        private static float lastSentAt = -999f, shrinkSince = -1f, nextMeasureAt = 0f;
        private static int earlyResends;

        private static Camera cam;

        private static Camera MainCam()
        {
            // Re-fetches Camera.main when the cached camera is destroyed or disabled, so a camera
            // swap is picked up on the next call.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            return cam;
        }

        public static void ResetReport()
        {
            SentReach = -1f; sentAll = false; lastSentAt = -999f; shrinkSince = -1f;
            // After a reset, up to three extra resends follow, each at least 1.5 seconds after the
            // previous send.
            earlyResends = 3; nextMeasureAt = 0f;
        }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < nextMeasureAt) return;
            nextMeasureAt = now + MeasureEvery;

            // With reporting off, a zero reach is sent once if a positive one had been reported;
            // after that SentReach is zero and nothing more is sent.
            if (!ReportEnabled) { if (SentReach > 0f) Send(0f, now); CurrentReach = MaxReach; return; }
            if (RanLoadingScreen.IsShowing) return;

            PlayerMovement me = PlayerMovement.LocalPlayer;
            Camera c = MainCam();
            if (me == null || c == null) return;

            float reach = Measure(c, me.transform.position);
            int setting = RanGameOptions.WarViewRange;
            bool hideTitles = RanPvpClient.HideTitles;
            // All-reach needs the range setting at or above WarViewAll plus either hidden titles
            // or AllOnEveryMap. Otherwise a positive setting replaces the measured reach only
            // while titles are hidden.
            bool all = (hideTitles || AllOnEveryMap) && setting >= RanGameOptions.WarViewAll;
            if (all) reach = MaxReach;
            else if (hideTitles && setting > 0) reach = setting;
            CurrentReach = reach;

            if (all != sentAll) { Send(reach, now, all); return; }
            if (SentReach < 0f) { Send(reach, now, all); return; }
            if (earlyResends > 0 && now - lastSentAt >= 1.5f) { earlyResends--; Send(reach, now, all); return; }
            // Hysteresis: with SentReach 200, growth must exceed 12 (max of 8 and 6%) to send. A
            // shrink must exceed 20 (max of 12 and 10%) and last ShrinkHoldSeconds.
            float growTolerance = Mathf.Max(8f, SentReach * 0.06f);
            float shrinkGap = Mathf.Max(12f, SentReach * 0.10f);
            if (reach > SentReach + growTolerance) { Send(reach, now, all); return; }
            if (reach < SentReach - shrinkGap)
            {
                // The first too-small measurement only starts the hold timer; Send or any
                // measurement back inside the gap clears it.
                if (shrinkSince < 0f) { shrinkSince = now; return; }
                if (now - shrinkSince >= ShrinkHoldSeconds) { Send(reach, now, all); return; }
            }
            else
            {
                shrinkSince = -1f;
                // The keep-alive resends the previously sent reach, not the new measurement.
                if (now - lastSentAt >= KeepAliveSeconds) Send(SentReach, now, all);
            }
        }

        /// <summary>
        /// Viewport corners in the order top-left, top-right, bottom-left, bottom-right.
        /// </summary>
        private static readonly Vector3[] corners = {
            new Vector3(0f,1f,0f), new Vector3(1f,1f,0f), new Vector3(0f,0f,0f), new Vector3(1f,0f,0f)
        };

        /// <summary>
        /// Intersects each corner ray with the horizontal plane at headY and keeps the farthest
        /// horizontal distance from the player. Rays starting at or below that plane are skipped. A
        /// nearly level or upward ray yields MaxReach.
        /// </summary>
        private static float Measure(Camera c, Vector3 me)
        {
            float headY = me.y + HeadRoom;
            float longest = 0f;

            for (int i = 0; i < corners.Length; i++)
            {
                Ray ray = c.ViewportPointToRay(corners[i]);
                if (ray.origin.y <= headY) continue;
                if (ray.direction.y > -0.02f) return MaxReach;
                float t = (headY - ray.origin.y) / ray.direction.y;
                float dx = ray.origin.x + ray.direction.x * t - me.x;
                float dz = ray.origin.z + ray.direction.z * t - me.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > longest) longest = d;
                if (longest >= MaxReach) return MaxReach;
            }

            // If every corner was skipped, MaxReach is used; otherwise a longest distance of 180
            // gives min(300, 205) = 205.
            if (longest <= 0f) return MaxReach;
            return Mathf.Min(MaxReach, longest + ReachMargin);
        }

        public const int AllReach = 60000;

        private static bool sentAll;

        private static void Send(float reach, float now, bool all = false)
        {
            // State is updated before the connection check; when not connected, SentReach returns
            // to -1 so the next measuring Tick sends again.
            SentReach = reach; sentAll = all; lastSentAt = now; shrinkSince = -1f;
            try
            {
                NetworkManager net = NetworkManager.Instance;
                if (net == null || !net.IsConnected) { SentReach = -1f; return; }
                // Rounds up and caps at 59999 so the value never equals AllReach. It is sent as
                // two little-endian bytes, so 205 becomes 0xCD, 0x00.
                int r = all ? AllReach : Mathf.Clamp(Mathf.CeilToInt(reach), 0, 59999);
                byte[] body = { (byte)(r & 0xFF), (byte)((r >> 8) & 0xFF) };
                net.SendData(PacketHandler.CreatePacket(9737u, body));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true whenever it cannot decide: option off, no local player or no camera. Points
        /// within NearAlways horizontally always pass. Others fail only if the point 10 units above
        /// lies more than FrustumMargin outside any plane.
        /// </summary>
        public static bool ShouldDress(Vector3 pos)
        {
            if (!DressOnScreenOnly) return true;
            PlayerMovement me = PlayerMovement.LocalPlayer;
            if (me == null) return true;

            Vector3 delta = pos - me.transform.position; delta.y = 0f;
            if (delta.sqrMagnitude <= NearAlways * NearAlways) return true;

            if (!Planes()) return true;

            Vector3 withHead = pos; withHead.y += 10f;
            for (int i = 0; i < 6; i++)
                if (planes[i].GetDistanceToPoint(withHead) < -FrustumMargin) return false;
            return true;
        }

        private static readonly UnityEngine.Plane[] planes = new UnityEngine.Plane[6];
        private static int planesFrame = -1;

        /// <summary>
        /// Planes are computed at most once per frame and shared by every ShouldDress call in that
        /// frame.
        /// </summary>
        private static bool Planes()
        {
            int f = Time.frameCount;
            if (planesFrame == f) return planesOk;
            planesFrame = f;
            Camera c = MainCam();
            planesOk = c != null;
            if (planesOk) GeometryUtility.CalculateFrustumPlanes(c, planes);
            return planesOk;
        }

        private static bool planesOk;
        public static bool AllOnEveryMap = true;
    }
}
