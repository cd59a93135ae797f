using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    /// <summary>
    /// One place owns the soft-light look of the world camera: antialiasing,
    /// tone, bloom and soft shadows, each a persisted preference, plus one
    /// strength that moves the whole look together. While <see cref="RanWarLite"/>
    /// is active the post-processing parts stay off.
    /// </summary>
    public static class RanSoftLook
    {
        /// <summary>
        /// Each preference is stored as an int, 1 for on and 0 for off, under its own PlayerPrefs
        /// key.
        /// </summary>
        private const string AaKey = "Ran_Soft_AA";
        private const string ToneKey = "Ran_Soft_Tone";
        private const string BloomKey = "Ran_Soft_Bloom";
        private const string ShadowKey = "Ran_Soft_Shadow";
        private const string StrengthKey = "Ran_Soft_Strength";

        public static bool Available => true;

        private static Volume volume;
        private static VolumeProfile profile;

        // ---- the preferences (persisted) -------------------------------------

        private static bool Handheld =>
            Application.isMobilePlatform || SystemInfo.deviceType == DeviceType.Handheld;

        public static bool AntiAlias { get => Get(AaKey, true); set => Set(AaKey, value); }
        public static bool Tone { get => Get(ToneKey, true); set => Set(ToneKey, value); }

        // Off by default on handheld devices.
        public static bool Bloom { get => Get(BloomKey, !Handheld); set => Set(BloomKey, value); }
        public static bool SoftShadow { get => Get(ShadowKey, !Handheld); set => Set(ShadowKey, value); }

        /// <summary>
        /// Any non-zero stored int reads as on. A missing key falls back to the per-flag default.
        /// </summary>
        private static bool Get(string key, bool fallback) =>
            Available && PlayerPrefs.GetInt(key, fallback ? 1 : 0) != 0;

        private static void Set(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            // Saved at once, then re-applied so the camera, volume and lights follow the new value
            // in the same frame.
            PlayerPrefs.Save();
            Apply();
        }

        /// <summary>How much of the look is on, 0..1. It moves all of it together
        /// rather than switching parts on and off.</summary>
        public static float Strength
        {
            // Defaults to 0.2. It is clamped on read as well as on write, so an out-of-range
            // stored value still lands in 0..1.
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(StrengthKey, 0.2f));
            set { PlayerPrefs.SetFloat(StrengthKey, Mathf.Clamp01(value)); Apply(); }
        }

        /// <summary>Soft shadows when the preference is on, hard ones otherwise.</summary>
        public static LightShadows SunShadows => SoftShadow ? LightShadows.Soft : LightShadows.Hard;

        // ---- applying --------------------------------------------------------

        public static void Apply()
        {
            bool warLite = RanWarLite.Active;
            // Soft shadows are not part of this, because they are set on the lights and need no
            // post-processing. While RanWarLite is active every post part is forced off.
            bool post = (AntiAlias && !warLite) || (Tone && !warLite) || (Bloom && !warLite);

            var cam = Camera.main;
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                data.renderPostProcessing = post;
                data.antialiasing = AntiAlias && !warLite ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
                cam.allowHDR = Bloom && !warLite;
            }

            // The pipeline asset: bloom needs an HDR intermediate.
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset != null)
            {
                // The asset's own HDR value is captured only on the first Apply that finds the
                // asset. Later calls would otherwise capture the value this method wrote. The quit
                // handler is also hooked only once.
                if (!hdrRemembered)
                {
                    hdrRemembered = true;
                    hdrOriginal = asset.supportsHDR;
                    Application.quitting += RestoreAsset;
                }
                // Written only on a real change, so repeated Apply calls leave the asset
                // untouched.
                if (asset.supportsHDR != (Bloom && !warLite)) asset.supportsHDR = Bloom && !warLite;
            }

            var line = $"camera={(cam != null ? cam.name : "none")} post={post} aa={AntiAlias && !warLite} " +
                $"tone={Tone && !warLite} bloom={Bloom && !warLite} softShadow={SoftShadow}";
            // Strength is not part of the compared line, so a strength change on its own logs
            // nothing.
            if (line != lastLogged)
            {
                lastLogged = line;
                Debug.Log($"[softlook] {line} strength={Strength:F2}");
            }

            // The volume is only disabled, never destroyed, so turning post back on reuses the
            // same object and profile.
            if (post) EnsureVolume(Tone, Bloom);
            else if (volume != null) volume.enabled = false;

            // Shadows are per-light: only directional lights that already cast
            // shadows are switched between soft and hard.
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(
                UnityEngine.FindObjectsInactive.Exclude, UnityEngine.FindObjectsSortMode.None))
            {
                if (light.type != LightType.Directional) continue;
                // Lights without shadows stay without them; the preference never turns shadows on.
                if (light.shadows == LightShadows.None) continue;
                light.shadows = SunShadows;
            }
        }

        // HDR is a pipeline-asset setting - it is not on the camera. The original
        // value is restored when the application quits.
        private static bool hdrRemembered;
        private static bool hdrOriginal;

        // Only log when something changes.
        private static string lastLogged;

        private static void RestoreAsset()
        {
            // Nothing was captured if no URP asset was ever seen, so there is nothing to put back.
            if (!hdrRemembered) return;
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
                asset.supportsHDR = hdrOriginal;
        }

        /// <summary>The look as a global Volume, created once and kept across scenes;
        /// its components are overridden from the current strength.</summary>
        private static void EnsureVolume(bool tone, bool bloom)
        {
            if (volume == null)
            {
                var go = new GameObject("RanSoftLookVolume");
                UnityEngine.Object.DontDestroyOnLoad(go);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // A global volume at priority 100 wins over lower-priority volumes that override
                // the same components.
                volume.priority = 100f;
                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "RanSoftLookProfile";
                volume.sharedProfile = profile;
            }
            volume.enabled = true;

            var s = Strength;
            var b = Component<Bloom>();
            // At the default strength of 0.2, intensity is 0.35 + 1.25 × 0.2 = 0.6 and threshold
            // is 0.95 − 0.4 × 0.2 = 0.87. With bloom off the component stays active at intensity
            // 0.
            b.intensity.Override(bloom ? Mathf.Lerp(0.35f, 1.6f, s) : 0f);
            b.threshold.Override(Mathf.Lerp(0.95f, 0.55f, s));
            b.scatter.Override(Mathf.Lerp(0.6f, 0.86f, s));
            b.highQualityFiltering.Override(!Handheld);

            var tn = Component<Tonemapping>();
            tn.mode.Override(tone ? TonemappingMode.Neutral : TonemappingMode.None);

            var ca = Component<ColorAdjustments>();
            // At strength 0.2: exposure 0.068, contrast 6.4, saturation 6. With tone off all three
            // are 0, which is neutral.
            ca.postExposure.Override(tone ? Mathf.Lerp(0.04f, 0.18f, s) : 0f);
            ca.contrast.Override(tone ? Mathf.Lerp(4f, 16f, s) : 0f);
            ca.saturation.Override(tone ? Mathf.Lerp(4f, 14f, s) : 0f);

            var v = Component<Vignette>();
            // At strength 0.2 the intensity is 0.14.
            v.intensity.Override(tone ? Mathf.Lerp(0.1f, 0.3f, s) : 0f);
            v.smoothness.Override(0.4f);
        }

        private static T Component<T>() where T : VolumeComponent
        {
            // An added component has all its parameters flagged as overridden. Setting active on
            // every call keeps a component turned on even if it was switched off elsewhere.
            if (!profile.TryGet<T>(out var c)) c = profile.Add<T>(true);
            c.active = true;
            return c;
        }

        // Applied once after the first scene has loaded, so its lights are there to be found.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAtBoot() => Apply();
    }
}
