using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// The index of the character piece library: which piece on disk a wearing file (".cps")
    /// names and which wear slot it belongs to, how a headgear treats the hair under it, the base
    /// piece of each empty clothing slot, the piece an item main id dresses, the school uniforms
    /// (which school an upper item belongs to, and each school and class's starting kit) and each
    /// class's starter weapon. Read once from Resources/Data/uniform_index.json.
    /// </summary>
    public static class RanUniformIndex
    {
        /// <summary>What a headgear does to the hair: keep it (Base), hide it (None), or swap in its own hair piece (New).</summary>
        public enum HatHair { Base, None, New }

        /// <summary>The clothing a school gives a class at the start (upper, lower and foot main ids).</summary>
        public struct Kit
        {
            public int UpperMid;
            public int LowerMid;
            public int FootMid;
        }

        [Serializable] class PieceRow { public string file; public string piece; public string slot; public int hatHair; public string addHair; }
        [Serializable] class BaseRow { public int id; public int sex; public string piece; }
        [Serializable] class KitRow { public int school; public int classIndex; public int upperMid; public int lowerMid; public int footMid; }
        [Serializable] class StarterRow { public int classIndex; public int weaponMid; }
        [Serializable]
        class IndexFile
        {
            public PieceRow[] pieces;
            public BaseRow[] bases;
            public KitRow[] kits;
            public StarterRow[] starters;
        }

        static Dictionary<string, PieceRow> byFile;
        static Dictionary<string, string> fileOfPiece;
        static Dictionary<(int, int), string> baseOf;
        static Dictionary<(int, int), Kit> kits;
        static Dictionary<int, int> schoolOfUpper;
        static Dictionary<int, int> starters;

        static string Stem(string file)
        {
            return string.IsNullOrEmpty(file) ? null : Path.GetFileNameWithoutExtension(file.Trim()).ToLowerInvariant();
        }

        /// <summary>The piece on disk that a wearing file names, or null when the library has none.</summary>
        public static string ResolveWearingFile(string wearingFile)
        {
            Load();
            string key = Stem(wearingFile);
            return key != null && byFile.TryGetValue(key, out var row) && !string.IsNullOrEmpty(row.piece) ? row.piece : null;
        }

        /// <summary>The wear slot ("UPPER", "LOWER", "HAND", "FOOT", "HEADGEAR"...) the library files a wearing file under, or null.</summary>
        public static string SlotOfWearingFile(string wearingFile)
        {
            Load();
            string key = Stem(wearingFile);
            return key != null && byFile.TryGetValue(key, out var row) && !string.IsNullOrEmpty(row.slot) ? row.slot : null;
        }

        /// <summary>The wearing file that a piece on disk comes from, or null.</summary>
        public static string WearingFileOfPiece(string piece)
        {
            Load();
            return !string.IsNullOrEmpty(piece) && fileOfPiece.TryGetValue(piece.ToLowerInvariant(), out string file) ? file : null;
        }

        /// <summary>
        /// How a headgear treats the hair. No headgear keeps the hair; a headgear missing from the
        /// library keeps it too, so an unknown hat never leaves the head bald.
        /// </summary>
        public static HatHair HatHairOf(string headgearFile, string itemName)
        {
            Load();
            string key = Stem(headgearFile);
            if (key == null || !byFile.TryGetValue(key, out var row)) return HatHair.Base;
            switch (row.hatHair)
            {
                case 1: return HatHair.None;
                case 2: return HatHair.New;
                default: return HatHair.Base;
            }
        }

        /// <summary>The wearing file of the hair piece a "New" headgear brings, or null.</summary>
        public static string AddHairCpsOf(string headgearFile)
        {
            Load();
            string key = Stem(headgearFile);
            return key != null && byFile.TryGetValue(key, out var row) && !string.IsNullOrEmpty(row.addHair) ? row.addHair : null;
        }

        /// <summary>
        /// A piece by id: a negative id is an empty slot's base piece for the sex (-1 upper,
        /// -2 lower, -3 foot, -4 hand); a positive id is an item main id's piece. Null when unknown.
        /// </summary>
        public static string Resolve(int id, int sex)
        {
            Load();
            if (baseOf.TryGetValue((id, sex), out string piece)) return piece;
            // Item pieces are filed for every sex (sex 1 is the key the callers use); base pieces are not.
            if (id > 0 && (baseOf.TryGetValue((id, 1), out piece) || baseOf.TryGetValue((id, 0), out piece))) return piece;
            return null;
        }

        /// <summary>The school (0-2) whose uniform the upper item is, or -1.</summary>
        public static int ResolveSchool(int upperMid)
        {
            Load();
            return schoolOfUpper.TryGetValue(upperMid, out int school) ? school : -1;
        }

        /// <summary>The starting clothes of a school and class; zeros when the index has no kit for them.</summary>
        public static Kit ResolveKit(int school, int classIndex)
        {
            Load();
            if (kits.TryGetValue((school, classIndex), out Kit kit)) return kit;
            return kits.TryGetValue((school, -1), out kit) ? kit : default;
        }

        /// <summary>The main id of the class's starter weapon, or 0.</summary>
        public static int StarterWeaponMid(int classIndex)
        {
            Load();
            return starters.TryGetValue(classIndex, out int mid) ? mid : 0;
        }

        static void Load()
        {
            if (byFile != null) return;
            byFile = new Dictionary<string, PieceRow>();
            fileOfPiece = new Dictionary<string, string>();
            baseOf = new Dictionary<(int, int), string>();
            kits = new Dictionary<(int, int), Kit>();
            schoolOfUpper = new Dictionary<int, int>();
            starters = new Dictionary<int, int>();
            var asset = Resources.Load<TextAsset>("Data/uniform_index");
            if (asset == null)
            {
                Debug.LogWarning("[RanUniformIndex] Resources/Data/uniform_index.json is missing - characters wear the sex fallback pieces.");
                return;
            }
            IndexFile file = null;
            try { file = JsonUtility.FromJson<IndexFile>(asset.text); }
            catch (Exception e) { Debug.LogWarning("[RanUniformIndex] uniform_index.json did not parse: " + e.Message); }
            if (file == null) return;
            if (file.pieces != null)
                foreach (var p in file.pieces)
                {
                    string key = Stem(p?.file);
                    if (key == null) continue;
                    byFile[key] = p;
                    if (!string.IsNullOrEmpty(p.piece)) fileOfPiece[p.piece.ToLowerInvariant()] = p.file;
                }
            if (file.bases != null)
                foreach (var b in file.bases)
                    if (b != null && !string.IsNullOrEmpty(b.piece)) baseOf[(b.id, b.sex)] = b.piece;
            if (file.kits != null)
                foreach (var k in file.kits)
                {
                    if (k == null) continue;
                    kits[(k.school, k.classIndex)] = new Kit { UpperMid = k.upperMid, LowerMid = k.lowerMid, FootMid = k.footMid };
                    if (k.upperMid > 0) schoolOfUpper[k.upperMid] = k.school;
                }
            if (file.starters != null)
                foreach (var s in file.starters)
                    if (s != null) starters[s.classIndex] = s.weaponMid;
        }
    }
}
