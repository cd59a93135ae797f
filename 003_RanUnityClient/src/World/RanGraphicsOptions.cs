/*
 * Keeps the graphics preset, render scale and target frame rate in PlayerPrefs, and Apply pushes
 * them into Application.targetFrameRate and the active URP asset. Choosing Lowest first saves a
 * pipe-separated snapshot of the previous settings under BeforeKey. It then also turns down
 * effects, hides others' costumes and switches off the RanSoftLook options. RestoreBefore parses
 * that snapshot, writes it back, and deletes the key. ApplyAtBoot runs Apply once after the first
 * scene loads, so saved settings take effect without any UI.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    public static class RanGraphicsOptions
    {
        public const string PresetKey = "Ran_GfxPreset";
        public const string ScaleKey = "Ran_GfxRenderScale";
        public const string FpsKey = "Ran_GfxFps";
        public const string BeforeKey = "Ran_GfxBeforeLowest";

        public enum Preset { Smooth, Balanced, Sharp, Lowest }

        public static Preset CurrentPreset
        {
            // The default preset is Smooth (0) on WebGL touch or mobile devices and Balanced (1)
            // elsewhere. A stored value is clamped to 0-3.
            get { return (Preset)Mathf.Clamp(PlayerPrefs.GetInt(PresetKey, IsWebHandheld ? 0 : 1), 0, 3); }
        }

        public static float RenderScale
        {
            // With no saved scale the preset's default is used. Either way the result stays within
            // 0.5-1.
            get { return Mathf.Clamp(PlayerPrefs.GetFloat(ScaleKey, DefaultScaleFor(CurrentPreset)), 0.5f, 1f); }
        }

        public static int TargetFps
        {
            // The default is 30 on handheld devices and 60 otherwise. Any stored value is clamped
            // to 30-120.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(FpsKey, IsHandheld ? 30 : 60), 30, 120); }
        }

        private static bool IsHandheld
        {
            get
            {
                return Application.isMobilePlatform
                    || Application.platform == RuntimePlatform.Android
                    || Application.platform == RuntimePlatform.IPhonePlayer
                    || RanPage.IsTouchDevice;
            }
        }

        private static bool IsWebHandheld
        {
            get
            {
                return Application.platform == RuntimePlatform.WebGLPlayer
                    && (Application.isMobilePlatform || RanPage.IsTouchDevice);
            }
        }

        private static float DefaultScaleFor(Preset p)
        {
            // Scales by preset. On desktop: Smooth 0.85, Balanced and Sharp 1, Lowest 0.7. On
            // handheld: Smooth 0.7, Balanced 0.85, Sharp 1, Lowest 0.5.
            if (p == Preset.Lowest) return IsHandheld ? 0.5f : 0.7f;
            if (!IsHandheld) return p == Preset.Smooth ? 0.85f : 1f;
            switch (p)
            {
                case Preset.Balanced: return 0.85f;
                case Preset.Smooth:   return 0.7f;
                default:              return 1f;
            }
        }

        private static float ShadowDistanceFor(Preset p)
        {
            // Lowest and Smooth turn shadows off. Balanced and Sharp get 120 and 250 on handheld,
            // and 400 and 800 elsewhere.
            if (p == Preset.Lowest || p == Preset.Smooth) return 0f;

            if (IsHandheld) return p == Preset.Balanced ? 120f : 250f;

            return p == Preset.Balanced ? 400f : 800f;
        }

        public static void ApplyPreset(Preset preset)
        {
            // Picking any other preset throws the snapshot away, after which RestoreBefore returns
            // false.
            if (preset == Preset.Lowest) SaveBefore();
            else PlayerPrefs.DeleteKey(BeforeKey);

            PlayerPrefs.SetInt(PresetKey, (int)preset);
            // Choosing a preset overwrites any custom render scale with that preset's default.
            PlayerPrefs.SetFloat(ScaleKey, DefaultScaleFor(preset));
            /* Lowest pins the framerate at 30, so the promise the whole preset makes covers it too. */
            if (preset == Preset.Lowest) PlayerPrefs.SetInt(FpsKey, 30);
            PlayerPrefs.Save();
            // Apply reads back through the clamping properties, so the prefs must be written
            // first.
            Apply();

            /* Preset only drives the render scale, so the other knobs otherwise sit wherever the player
             * last left them. Lowest is the one case where that's the opposite of what was asked for. */
            if (preset == Preset.Lowest) ApplyLowestExtras();
        }

        public static bool HasBefore { get { return PlayerPrefs.HasKey(BeforeKey); } }

        private static void SaveBefore()
        {
            // Re-choosing Lowest while on Lowest keeps the first snapshot. This means Restore
            // returns to the settings from before the first switch, not to Lowest itself.
            if (CurrentPreset == Preset.Lowest && HasBefore) return;

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Ten fields, indices 0-9, which RestoreBefore reads back by the same positions. The
            // invariant culture keeps '.' as the decimal point, and "0.###" writes 0.85 as "0.85".
            string blob = string.Join("|", new string[]
            {
                ((int)CurrentPreset).ToString(inv),
                RenderScale.ToString("0.###", inv),
                TargetFps.ToString(inv),
                ((int)RanFxLevel.Current).ToString(inv),
                ((int)RanSkillFxOption.Current).ToString(inv),
                RanGameOptions.HideOthersCostume ? "1" : "0",
                RanSoftLook.AntiAlias ? "1" : "0",
                RanSoftLook.Bloom ? "1" : "0",
                RanSoftLook.Tone ? "1" : "0",
                RanSoftLook.SoftShadow ? "1" : "0"
            });
            PlayerPrefs.SetString(BeforeKey, blob);
        }

        public static bool RestoreBefore()
        {
            if (!HasBefore) return false;

            string[] f = PlayerPrefs.GetString(BeforeKey, "").Split('|');
            // The key is deleted before parsing, so a snapshot is used at most once and a
            // malformed one is dropped.
            PlayerPrefs.DeleteKey(BeforeKey);
            // Fewer than ten fields returns false. The deletion is still saved.
            if (f.Length < 10) { PlayerPrefs.Save(); return false; }

            CultureInfo inv = CultureInfo.InvariantCulture;
            // A field that fails to parse leaves 0. Preset 0 is Smooth, a scale of 0 falls back to
            // the preset default, and an fps of 0 becomes 30.
            int preset; int.TryParse(f[0], NumberStyles.Integer, inv, out preset);
            float scale; float.TryParse(f[1], NumberStyles.Float, inv, out scale);
            int fps; int.TryParse(f[2], NumberStyles.Integer, inv, out fps);
            int fx; int.TryParse(f[3], NumberStyles.Integer, inv, out fx);
            int skillFx; int.TryParse(f[4], NumberStyles.Integer, inv, out skillFx);

            PlayerPrefs.SetInt(PresetKey, Mathf.Clamp(preset, 0, 3));
            PlayerPrefs.SetFloat(ScaleKey, Mathf.Clamp(scale <= 0f ? DefaultScaleFor((Preset)preset) : scale, 0.5f, 1f));
            PlayerPrefs.SetInt(FpsKey, Mathf.Clamp(fps > 0 ? fps : 30, 30, 120));
            PlayerPrefs.Save();
            Apply();

            // The effect level is clamped to 0-4 and the skill-effect mode to 0-2 before casting.
            RanFxLevel.Set((RanFxLevel.Level)Mathf.Clamp(fx, 0, 4));
            RanSkillFxOption.Set((RanSkillFxOption.Mode)Mathf.Clamp(skillFx, 0, 2));

            bool hide = f[5] == "1";
            // Remote players' outfits are refreshed only when the costume option actually changes.
            if (RanGameOptions.HideOthersCostume != hide)
            {
                RanGameOptions.HideOthersCostume = hide;
                RemotePlayerManager.RefreshOutfitOption();
            }

            RanSoftLook.AntiAlias = f[6] == "1";
            RanSoftLook.Bloom = f[7] == "1";
            RanSoftLook.Tone = f[8] == "1";
            RanSoftLook.SoftShadow = f[9] == "1";

            return true;
        }

        private static void ApplyLowestExtras()
        {
            // Runs after Apply, so these options change on top of the scale, frame rate and shadow
            // settings just written.
            RanFxLevel.Set(RanFxLevel.Level.Low);
            RanSkillFxOption.Set(RanSkillFxOption.Mode.Mine);

            if (!RanGameOptions.HideOthersCostume)
            {
                RanGameOptions.HideOthersCostume = true;
                RemotePlayerManager.RefreshOutfitOption();
            }

            RanSoftLook.AntiAlias = false;
            RanSoftLook.Bloom = false;
            RanSoftLook.Tone = false;
            RanSoftLook.SoftShadow = false;
        }

        public static void SetRenderScale(float scale)
        {
            // The value is stored clamped to 0.5-1, but the preset is left as it was.
            PlayerPrefs.SetFloat(ScaleKey, Mathf.Clamp(scale, 0.5f, 1f));
            PlayerPrefs.Save();
            Apply();
        }

        public static void SetTargetFps(int fps)
        {
            // The value is stored clamped to 30-120.
            PlayerPrefs.SetInt(FpsKey, Mathf.Clamp(fps, 30, 120));
            PlayerPrefs.Save();
            Apply();
        }

        public static void Apply()
        {
            // Values come through the properties, so defaults and clamps apply even if nothing was
            // ever saved.
            Application.targetFrameRate = TargetFps;

            UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // When the active pipeline is not URP, only the frame rate changes.
            if (urp != null)
            {
                urp.renderScale = RenderScale;
                // While RanWarLite.Active is true, shadows are off whatever the preset.
                urp.shadowDistance = RanWarLite.Active ? 0f : ShadowDistanceFor(CurrentPreset);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAtBoot()
        {
            Apply();
        }
    }
}
