using System;
using UnityEngine;

namespace RanUnityClient.World
{
    // The world lighting clock: a daylight factor from Thai local time that slides
    // the lighting between a fixed noon state and a fixed night state.
    public static class RanDayNight
    {
        // Bangkok is a fixed UTC+7 with no DST. No TimeZoneInfo lookup: that id
        // does not resolve on every platform.
        private static readonly TimeSpan ThaiOffset = TimeSpan.FromHours(7);

        // Headless checks can pin the hour. NaN means "use the wall clock".
        public static float TestHour = float.NaN;

        // Thai time as fractional hours in [0,24).
        public static float ThaiHour
        {
            get
            {
                if (!float.IsNaN(TestHour))
                {
                    // Repeat wraps any pinned value: 25 gives 1 and -1 gives 23.
                    return Mathf.Repeat(TestHour, 24f);
                }
                return (float)(DateTime.UtcNow + ThaiOffset).TimeOfDay.TotalHours;
            }
        }

        private const int NightEnd = 6;    // 06:00 dawn
        private const int NightStart = 18; // 18:00 dusk
        private const int FadeIn = 5;   // 05:00 - 06:00
        private const int FadeOut = 18;  // 18:00 - 19:00

        // The raw time-driven factor: 1 by day, 0 by night.
        public static float BaseFact(float hour)
        {
            int h = Mathf.FloorToInt(hour);
            float frac = hour - h;

            // Example: 12:00 gives 1, 03:00 gives 0, 05:15 gives 0.25 and 18:45 gives 0.25.
            float daylight = (FadeIn <= h && h < NightStart) ? 1f : 0f;
            if (h == FadeIn)
            {
                daylight = frac; // 05:00-05:59 brightens up
            }
            else if (h == NightStart)
            {
                daylight = 1f - frac; // 18:00-18:59 darkens down
            }
            return Mathf.Clamp01(daylight);
        }

        public static float BaseFactNow => BaseFact(ThaiHour);

        /// <summary>
        /// With the half-way threshold, night runs from 18:30 to 05:30.
        /// </summary>
        public static bool IsNightNow => BaseFactNow < 0.5f;
    }

    // Applies the world light between the noon and night states every half
    // second, whenever the factor has changed.
    public sealed class RanDayNightDriver : MonoBehaviour
    {
        private Light sun;
        private RanSunTable.Sun noon;
        private RanSunTable.Sun night;
        private RanSkyDome sky;
        private float sinceTick;
        private float lastApplied = float.NaN;
        private const float TickSeconds = 0.5f;
        private const float Epsilon = 0.002f;

        public void Init(Light sun, RanSunTable.Sun noon, RanSunTable.Sun night,
                         RanSkyDome sky)
        {
            this.sun = sun;
            this.noon = noon;
            this.night = night;
            this.sky = sky;
            // NaN makes the next tick apply the light even if the factor is unchanged.
            lastApplied = float.NaN;
        }

        void OnEnable()
        {
            // Starts full so the first Update applies the light at once.
            sinceTick = TickSeconds;
        }

        void Update()
        {
            if (sun == null)
            {
                return;
            }
            sinceTick += Time.deltaTime;
            if (sinceTick < TickSeconds)
            {
                return;
            }
            sinceTick = 0f;
            WorldSceneBuilder.RepublishCharacterLight();
            float f = RanDayNight.BaseFactNow;
            // During a fade hour the factor moves 1/3600 per second, so about 7 s pass before it
            // exceeds Epsilon and the light is reapplied.
            if (!float.IsNaN(lastApplied) && Mathf.Abs(f - lastApplied) < Epsilon)
            {
                return;
            }
            lastApplied = f;
            WorldSceneBuilder.ApplyWorldLight(sun, noon, night, sky, f);
        }
    }
}
