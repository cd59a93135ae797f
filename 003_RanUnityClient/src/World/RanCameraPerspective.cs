using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The camera view chosen in the options window, kept in PlayerPrefs: Flat, the 2.5D view
    /// that looks down at a fixed heading with an adjustable pitch, or Free, which the player
    /// turns by dragging.
    /// </summary>
    public static class RanCameraPerspective
    {
        public enum Mode { Flat, Free }

        public const float MinPitch = 20f;
        public const float MaxPitch = 70f;
        private const string ModeKey = "Ran_CameraMode";
        private const string PitchKey = "Ran_CameraPitch";

        private static Mode? mode;
        private static float? pitch;

        public static Mode Current
        {
            get
            {
                mode ??= (Mode)PlayerPrefs.GetInt(ModeKey, (int)Mode.Flat);
                return mode.Value;
            }
            set
            {
                if (mode == value) return;
                mode = value;
                PlayerPrefs.SetInt(ModeKey, (int)value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>The Flat view's pitch in degrees, kept between <see cref="MinPitch"/> and <see cref="MaxPitch"/>.</summary>
        public static float FlatPitch
        {
            get
            {
                pitch ??= Mathf.Clamp(PlayerPrefs.GetFloat(PitchKey, 42f), MinPitch, MaxPitch);
                return pitch.Value;
            }
            set => pitch = Mathf.Clamp(value, MinPitch, MaxPitch);
        }

        public static void SavePitch()
        {
            PlayerPrefs.SetFloat(PitchKey, FlatPitch);
            PlayerPrefs.Save();
        }

        public static string Label(Mode m)
            => m == Mode.Flat ? Tr.T("มุมมอง 2.5D") : Tr.T("หมุนกล้องอิสระ");

        public static string Describe(Mode m)
            => m == Mode.Flat
                ? Tr.T("กล้องมองลงจากมุมเดิมเสมอ ปรับความสูงของมุมได้ด้านล่าง")
                : Tr.T("ลากหน้าจอ (หรือคลิกค้างลากบน PC) เพื่อหมุนกล้องรอบตัวละคร");
    }
}
