using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Whose skill effects are drawn: everyone's, or only the player's own. Kept in PlayerPrefs.
    /// The old third choice, None, is no longer offered: a saved None is moved once to the
    /// effect level Off (<see cref="RanFxLevel"/>) and reads as All afterwards.
    /// </summary>
    public static class RanSkillFxOption
    {
        /// <summary>
        /// The numbers are saved (PlayerPrefs and the graphics preset blob), so they must not change.
        /// </summary>
        public enum Mode
        {
            All = 0,
            Mine = 1,
            None = 2,
        }

        private const string Key = "Ran_SkillFxMode";

        private static bool loaded;
        private static Mode current = Mode.All;

        /// <summary>
        /// Draws every effect whatever the option and the effect level; for test runs only.
        /// </summary>
        public static bool TestBypass;

        /// <summary>Raised when the option, or the effect level across Off, changes.</summary>
        public static event Action Changed;

        public static Mode Current
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    current = (Mode)Mathf.Clamp(PlayerPrefs.GetInt(Key, (int)Mode.All), 0, 2);
                    if (current == Mode.None)
                    {
                        // The retired "show none" choice lives on as the effect level Off.
                        RanFxLevel.MigrateOff();
                        current = Mode.All;
                        PlayerPrefs.SetInt(Key, (int)current);
                        PlayerPrefs.Save();
                    }
                }
                return current;
            }
        }

        public static void Set(Mode mode)
        {
            // None is taken as the effect level Off, as the saved value is on load.
            if (mode == Mode.None)
            {
                RanFxLevel.Set(RanFxLevel.Level.Off);
                mode = Mode.All;
            }
            Mode prev = Current;
            if (prev == mode) return;
            current = mode;
            PlayerPrefs.SetInt(Key, (int)mode);
            PlayerPrefs.Save();
            Debug.Log($"[SkillFx] effects of {prev} -> {mode}");
            RaiseChanged();
        }

        /// <summary>
        /// Whether an effect is drawn: the player's own (<paramref name="mine"/>) whenever the
        /// effect level is not Off, another's only in All mode.
        /// </summary>
        public static bool Admit(bool mine)
        {
            if (TestBypass) return true;
            if (RanFxLevel.IsOff) return false;
            return mine || Current == Mode.All;
        }

        public static void RaiseChanged()
        {
            Changed?.Invoke();
        }
    }
}
