using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Walk or run, as the HUD's walk and run buttons set it; kept in PlayerPrefs. Running by default.</summary>
    public static class RanMoveMode
    {
        private const string PrefKey = "Ran_MoveRun";
        private static bool? running;

        public static bool Running
        {
            get
            {
                running ??= PlayerPrefs.GetInt(PrefKey, 1) != 0;
                return running.Value;
            }
        }

        public static void Set(bool run)
        {
            if (running == run) return;
            running = run;
            PlayerPrefs.SetInt(PrefKey, run ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
