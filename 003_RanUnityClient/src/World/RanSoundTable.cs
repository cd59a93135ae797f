using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Sound ids and the clips they name: the sound list (id to clip file), each map's music,
    /// the swing sound of each class and weapon kind, the impact sound of each weapon kind and
    /// each creature's attack, hurt and death sounds. Read once from Resources/Data/sounds.json.
    /// A sound id of 0 means "no sound".
    /// </summary>
    public static class RanSoundTable
    {
        [Serializable] class SoundRow { public int id; public string file; }
        [Serializable] class MapRow { public int mapId; public string bgm; }
        [Serializable] class SwingRow { public int classIndex; public int[] bySubtype; }
        [Serializable] class CrowRow { public int crowId; public int[] attack; public int[] hurt; public int[] death; }
        [Serializable]
        class SoundFile
        {
            public SoundRow[] sounds;
            public MapRow[] maps;
            public SwingRow[] swing;
            public int[] impact;
            public CrowRow[] crows;
        }

        static readonly Dictionary<int, string> clipById = new Dictionary<int, string>();
        static readonly Dictionary<int, string> bgmByMap = new Dictionary<int, string>();
        static readonly Dictionary<int, int[]> swingByClass = new Dictionary<int, int[]>();
        static readonly Dictionary<int, CrowRow> crowById = new Dictionary<int, CrowRow>();
        static int[] impactBySubtype = Array.Empty<int>();
        static bool loaded;

        /// <summary>Loads the table now (the audio manager calls this at start so the first sound has no hitch).</summary>
        public static void EnsureInitialized()
        {
            if (loaded) return;
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/sounds");
            if (asset == null)
            {
                Debug.LogWarning("[RanSoundTable] Resources/Data/sounds.json is missing - the game runs silent.");
                return;
            }
            SoundFile file = null;
            try { file = JsonUtility.FromJson<SoundFile>(asset.text); }
            catch (Exception e) { Debug.LogWarning("[RanSoundTable] sounds.json did not parse: " + e.Message); }
            if (file == null) return;
            if (file.sounds != null)
                foreach (var s in file.sounds)
                    if (s != null && !string.IsNullOrEmpty(s.file)) clipById[s.id] = s.file;
            if (file.maps != null)
                foreach (var m in file.maps)
                    if (m != null) bgmByMap[m.mapId] = m.bgm;
            if (file.swing != null)
                foreach (var w in file.swing)
                    if (w?.bySubtype != null) swingByClass[w.classIndex] = w.bySubtype;
            if (file.crows != null)
                foreach (var c in file.crows)
                    if (c != null) crowById[c.crowId] = c;
            if (file.impact != null) impactBySubtype = file.impact;
        }

        /// <summary>The clip file of a sound id, or null for an unknown id.</summary>
        public static string GetClipName(int soundId)
        {
            EnsureInitialized();
            return clipById.TryGetValue(soundId, out string file) ? file : null;
        }

        /// <summary>The music of a map, or null when the map has none listed.</summary>
        public static string GetMapBgm(int mapId)
        {
            EnsureInitialized();
            return bgmByMap.TryGetValue(mapId, out string bgm) ? bgm : null;
        }

        /// <summary>True when the music name means silence: empty, "none" or "null".</summary>
        public static bool IsNoBgm(string bgm)
        {
            if (string.IsNullOrWhiteSpace(bgm)) return true;
            string s = bgm.Trim();
            return s.Equals("none", StringComparison.OrdinalIgnoreCase) || s.Equals("null", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The swing sound of a class with a weapon kind; a kind without its own sound takes the bare-hand one (kind 0).</summary>
        public static int GetAttackSwingSound(int classIndex, int weaponSubtype)
        {
            EnsureInitialized();
            if (!swingByClass.TryGetValue(classIndex, out int[] bySubtype) || bySubtype.Length == 0) return 0;
            int id = weaponSubtype >= 0 && weaponSubtype < bySubtype.Length ? bySubtype[weaponSubtype] : 0;
            return id != 0 ? id : bySubtype[0];
        }

        /// <summary>The sound of a weapon kind striking a target; kind 0 (bare hands) for kinds without one.</summary>
        public static int GetWeaponImpactSound(int weaponSubtype)
        {
            EnsureInitialized();
            if (impactBySubtype.Length == 0) return 0;
            int id = weaponSubtype >= 0 && weaponSubtype < impactBySubtype.Length ? impactBySubtype[weaponSubtype] : 0;
            return id != 0 ? id : impactBySubtype[0];
        }

        public static int GetMobAttackSound(int crowId, int index) { return CrowSound(crowId, index, c => c.attack); }
        public static int GetMobHurtSound(int crowId, int index) { return CrowSound(crowId, index, c => c.hurt); }
        public static int GetMobDeathSound(int crowId, int index) { return CrowSound(crowId, index, c => c.death); }

        static int CrowSound(int crowId, int index, Func<CrowRow, int[]> pick)
        {
            EnsureInitialized();
            if (!crowById.TryGetValue(crowId, out CrowRow row)) return 0;
            int[] ids = pick(row);
            if (ids == null || ids.Length == 0) return 0;
            // An index past the list wraps, so variants cycle.
            return ids[((index % ids.Length) + ids.Length) % ids.Length];
        }
    }
}
