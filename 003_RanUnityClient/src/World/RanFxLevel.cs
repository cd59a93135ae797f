/*
 * Holds the player's effect level, loaded lazily from PlayerPrefs and saved on each change, and
 * turns it into an emission density and into admit decisions for preview, local and remote
 * characters. Set notifies listeners and then calls RefreshWorld, which has the local player's
 * effect chain and every remote player reapply their effect option. Scale attaches a RanFxBaseline
 * to an effect instance the first time it needs thinning. That component records each child
 * particle system's original rates and limits and scales from those on every call.
 * RanSkillFxOption.TestBypass forces full effects wherever it is checked.
 */
using System;
using UnityEngine;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>A single global effect level, saved in PlayerPrefs. Off shows
    /// no character effects at all; the other steps thin particle emission.</summary>
    public static class RanFxLevel
    {
        const string Key = "Ran_FxLevel";

        static Level current = Level.Max;
        static bool loaded;

        /// <summary>Five named steps.</summary>
        public enum Level
        {
            Off,
            Low,
            Medium,
            High,
            Max
        }

        public enum Owner
        {
            Preview,
            Local,
            Remote
        }

        public static event Action Changed;

        public static Level Current
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    // Clamping to 0..4 keeps an out-of-range saved value from becoming an
                    // undefined enum; with no saved key the level is Max.
                    current = (Level)Mathf.Clamp(PlayerPrefs.GetInt(Key, (int)Level.Max), 0, 4);
                }

                return current;
            }
        }

        public static bool IsOff => !RanSkillFxOption.TestBypass && Current == Level.Off;

        public static float Density => RanSkillFxOption.TestBypass ? 1f : DensityOf(Current);

        /// <summary>
        /// Maps each step to the fraction of original emission kept; e.g. Medium keeps 0.45 of each
        /// rate. Off and any out-of-range value give 0.
        /// </summary>
        public static float DensityOf(Level level)
        {
            switch (level)
            {
                case Level.Max: return 1f;
                case Level.High: return 0.7f;
                case Level.Medium: return 0.45f;
                case Level.Low: return 0.2f;
                default: return 0f;
            }
        }

        public static void Set(Level level)
        {
            // Reading Current first loads the saved value, so the comparison is against the stored
            // level.
            var prev = Current;
            level = (Level)Mathf.Clamp((int)level, 0, 4);
            if (level == prev) return;

            current = level;
            PlayerPrefs.SetInt(Key, (int)level);
            PlayerPrefs.Save();
            Debug.Log($"[FxLevel] ระดับเอฟเฟกต์ {prev} -> {level}");
            Changed?.Invoke();

            // Parses as (prev == Off) != (level == Off): the skill effect option is told only when
            // crossing to or from Off; e.g. High to Low does not raise it, Low to Off does.
            if (prev == Level.Off != (level == Level.Off))
                RanSkillFxOption.RaiseChanged();

            RefreshWorld();
        }

        /// <summary>One-shot migration from the old "Skill FX: None" preset.</summary>
        internal static void MigrateOff()
        {
            // Setting loaded keeps a later read of Current from reloading PlayerPrefs; unlike Set,
            // this raises no events and refreshes nothing.
            loaded = true;
            current = Level.Off;
            PlayerPrefs.SetInt(Key, (int)Level.Off);
            PlayerPrefs.Save();
            Debug.Log("[FxLevel] ย้ายค่า 'เอฟเฟกต์สกิล: ไม่แสดงเลย' เดิม -> ระดับเอฟเฟกต์ ปิด");
        }

        public static bool AdmitChar(Owner owner)
        {
            // Preview and the bypass pass before the Off check; with the level on, local
            // characters are always admitted and remote ones only when the skill effect mode is
            // not Mine.
            if (owner == Owner.Preview || RanSkillFxOption.TestBypass) return true;
            if (Current == Level.Off) return false;
            if (owner == Owner.Local) return true;
            return RanSkillFxOption.Current != RanSkillFxOption.Mode.Mine;
        }

        /// <summary>The preview is always full; local and remote characters
        /// follow the level.</summary>
        public static float CharDensity(Owner owner) => owner == Owner.Preview ? 1f : Density;

        /// <summary>
        /// mid must be 900 and sid within 430–439 or 470–479; e.g. (900, 435) counts, (900, 440)
        /// does not.
        /// </summary>
        public static bool IsAura(int mid, int sid) =>
            mid == 900 && ((sid >= 430 && sid <= 439) || (sid >= 470 && sid <= 479));

        /// <summary>True for an aura effect when remote character effects are
        /// not admitted.</summary>
        public static bool HideRemoteAura(int mid, int sid) =>
            IsAura(mid, sid) && !AdmitChar(Owner.Remote);

        /// <summary>Full density on an instance never scaled needs nothing;
        /// otherwise its baseline is snapshotted once and scaled from that.</summary>
        public static void Scale(GameObject instance, float density)
        {
            if (instance == null) return;

            var baseline = instance.GetComponent<RanFxBaseline>();
            if (baseline == null)
            {
                // At full density with no baseline the instance is left untouched and gets no
                // component; once a baseline exists, even a full-density call goes through Apply
                // to restore the recorded values.
                if (density >= 0.999f) return;
                baseline = instance.AddComponent<RanFxBaseline>();
            }

            baseline.Apply(density);
        }

        public static Owner OwnerOf(GameObject root)
        {
            // Null, and anything without the Player tag, a RemotePlayer or a RanPodiumFigure,
            // counts as Preview, which AdmitChar always admits and CharDensity keeps at 1.
            if (root == null) return Owner.Preview;
            if (root.CompareTag("Player")) return Owner.Local;
            if (root.GetComponent<RemotePlayer>() != null) return Owner.Remote;
            if (root.GetComponent<RanPodiumFigure>() != null) return Owner.Remote;
            return Owner.Preview;
        }

        public static void RefreshWorld()
        {
            var player = GameObject.FindWithTag("Player");
            if (player != null) CharEffects.RanCharEffectChain.Refresh(player);

            var mgr = RemotePlayerManager.Instance;
            if (mgr == null) return;

            // Includes inactive children.
            foreach (var rp in mgr.GetComponentsInChildren<RemotePlayer>(true))
                if (rp != null) rp.RefreshFxOption();
        }
    }

    /// <summary>Baseline snapshotted once per instance, scaled fresh from that
    /// every time — never compounded onto an already-scaled rate. Covers every
    /// child particle system.</summary>
    public sealed class RanFxBaseline : MonoBehaviour
    {
        ParticleSystem[] systems;
        float[] rate;
        float[] rateDist;
        int[] max;
        /// <summary>
        /// -1 never equals a clamped density, so the first Apply always writes.
        /// </summary>
        float applied = -1f;

        public void Apply(float density)
        {
            // The snapshot is taken once, on the first call, and includes inactive child systems.
            if (systems == null)
            {
                systems = GetComponentsInChildren<ParticleSystem>(true);
                rate = new float[systems.Length];
                rateDist = new float[systems.Length];
                max = new int[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (ps == null) continue;
                    var em = ps.emission;
                    rate[i] = em.rateOverTimeMultiplier;
                    rateDist[i] = em.rateOverDistanceMultiplier;
                    max[i] = ps.main.maxParticles;
                }
            }

            density = Mathf.Clamp01(density);
            // Repeated calls with a density within 0.001 of the last applied one do nothing.
            if (Mathf.Abs(density - applied) < 0.001f) return;
            applied = density;

            for (int i = 0; i < systems.Length; i++)
            {
                var ps = systems[i];
                if (ps == null) continue;

                var em = ps.emission;
                em.rateOverTimeMultiplier = rate[i] * density;
                em.rateOverDistanceMultiplier = rateDist[i] * density;

                var main = ps.main;
                // Below full density the cap is rounded up with a floor of 1: max 50 at 0.45 gives
                // ceil(22.5) = 23, and density 0 gives 1; at full density the recorded value is
                // restored exactly.
                main.maxParticles = density >= 0.999f ? max[i] : Mathf.Max(1, Mathf.CeilToInt(max[i] * density));
            }
        }
    }
}
