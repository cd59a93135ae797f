using System;

namespace RanUnityClient.World
{
    /// <summary>
    /// The four bonus-chip figures the server sends after the twelve option figures of the
    /// character's stats (bytes 48..60 of the option-stats payload), kept as they came, in order.
    /// </summary>
    public static class RanBonusChip
    {
        private static readonly float[] values = new float[4];

        /// <summary>The four figures in wire order; 0 until the server has sent them.</summary>
        public static float Get(int index) => index >= 0 && index < values.Length ? values[index] : 0f;

        public static event Action Changed;

        public static void Set(float first, float second, float third, float fourth)
        {
            // A repeat of the same four figures changes nothing and raises nothing.
            if (values[0] == first && values[1] == second && values[2] == third && values[3] == fourth) return;
            values[0] = first;
            values[1] = second;
            values[2] = third;
            values[3] = fourth;
            Changed?.Invoke();
        }
    }
}
