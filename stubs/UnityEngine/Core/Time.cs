// Stand-in for the Unity engine (not the engine): Time, advanced by StandIn.Engine.Frame.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)StandIn.Engine.RealTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void ResetState()
        {
            deltaTime = unscaledDeltaTime = 0f;
            // The clocks and the frame count go on counting: the game's static stamps ("polled this
            // frame", "the UI took the press at", next report at) outlive a reset (as they would not
            // outlive a restart), and a clock from 0 again would put them in the future.
            timeScale = 1f;
            maximumDeltaTime = 1f / 3f;
        }
    }
}
