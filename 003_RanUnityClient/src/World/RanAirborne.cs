using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Bodies thrown into the air: each keeps a rise-and-fall arc over its time aloft. Players
    /// are keyed by their character number and mobs by their negated gaea id. Tick advances the
    /// arcs once a frame; HeightOf reads the current height above the ground (0 on the ground).
    /// </summary>
    public static class RanAirborne
    {
        private struct Flight
        {
            public float Peak;
            public float Duration;
            public float Elapsed;
        }

        private static readonly Dictionary<int, Flight> flights = new Dictionary<int, Flight>();
        private static readonly List<int> landed = new List<int>();
        private static readonly List<int> keys = new List<int>();

        /// <summary>Throws a body up to <paramref name="peak"/> for <paramref name="seconds"/>; a new throw replaces one in the air.</summary>
        public static void Launch(int id, float peak, float seconds)
        {
            if (peak <= 0f || seconds <= 0f) { flights.Remove(id); return; }
            flights[id] = new Flight { Peak = peak, Duration = seconds, Elapsed = 0f };
        }

        public static void Tick(float dt)
        {
            if (flights.Count == 0) return;
            landed.Clear();
            keys.Clear();
            keys.AddRange(flights.Keys);
            foreach (int id in keys)
            {
                Flight f = flights[id];
                f.Elapsed += dt;
                if (f.Elapsed >= f.Duration) landed.Add(id);
                else flights[id] = f;
            }
            foreach (int id in landed) flights.Remove(id);
        }

        /// <summary>Height above the ground now: a parabola, peak at mid-flight.</summary>
        public static float HeightOf(int id)
        {
            if (!flights.TryGetValue(id, out Flight f)) return 0f;
            float t = Mathf.Clamp01(f.Elapsed / f.Duration);
            return f.Peak * 4f * t * (1f - t);
        }
    }
}
