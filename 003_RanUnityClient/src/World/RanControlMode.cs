using System;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Control preference for PC/WebGL: the classic click-to-move layout or the
    /// modern WASD + free camera layout. Without the PC layout the preference is
    /// ignored and Modern is reported.
    /// </summary>
    public static class RanControlMode
    {
        public enum Mode { Classic, Modern }

        private const string PrefKey = "Ran_ControlMode";
        /// <summary>
        /// Read from PlayerPrefs once, then served from memory.
        /// </summary>
        private static Mode? cached;

        /// <summary>Phones/tablets ignore the preference completely.</summary>
        public static bool Selectable => RanPcSkillBar.UsesPcLayout;

        public static Mode Current
        {
            get
            {
                // The layout check comes first, so other layouts never read or write the
                // preference.
                if (!RanPcSkillBar.UsesPcLayout) return Mode.Modern;
                // Classic when nothing has been saved yet.
                cached ??= (Mode)PlayerPrefs.GetInt(PrefKey, (int)Mode.Classic);
                return cached.Value;
            }
            set
            {
                // Setting the current mode again neither saves nor raises Changed.
                if (!RanPcSkillBar.UsesPcLayout || cached == value) return;
                cached = value;
                PlayerPrefs.SetInt(PrefKey, (int)value);
                PlayerPrefs.Save();
                Changed?.Invoke(value);
            }
        }

        public static bool IsClassic => Current == Mode.Classic;

        public static event Action<Mode> Changed;

        public static string Label(Mode m)
            => m == Mode.Classic ? Tr.T("แบบดั้งเดิม") : Tr.T("แบบโมเดิร์น");

        public static string Describe(Mode m)
            => m == Mode.Classic
                ? Tr.T("คลิกซ้ายเดิน/เลือกเป้า · คลิกขวาออกสกิลใส่เป้า · ปุ่มกลางลากหมุนกล้อง · ไม่ใช้ WASD")
                : Tr.T("WASD เดิน · คลิกซ้ายลากหมุนกล้อง · คลิกขวาออกสกิล");
    }
}
