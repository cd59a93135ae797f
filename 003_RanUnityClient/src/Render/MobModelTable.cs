using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.Render
{
    /// <summary>
    /// Which model each crow (mob or NPC) is drawn with, from <c>Resources/Data/mob_models.json</c>.
    /// The name is the prefab under <c>CharacterModels/Mobs/</c>; a crow without a row stands on
    /// the placeholder capsule.
    /// </summary>
    public static class MobModelTable
    {
        [Serializable] private sealed class Row { public int crow; public string model; }
        [Serializable] private sealed class File { public Row[] rows; }

        private static Dictionary<int, string> byCrow;

        /// <summary>The crow's model name, or null when the table has none.</summary>
        public static string Resolve(int crowId)
        {
            EnsureLoaded();
            return byCrow.TryGetValue(crowId, out string model) ? model : null;
        }

        private static void EnsureLoaded()
        {
            if (byCrow != null) return;
            byCrow = new Dictionary<int, string>();
            TextAsset asset = Resources.Load<TextAsset>("Data/mob_models");
            if (asset == null)
            {
                Debug.LogWarning("[MobModelTable] Resources/Data/mob_models.json is missing; every crow stands on a capsule.");
                return;
            }
            File file = JsonUtility.FromJson<File>(asset.text);
            if (file?.rows == null) return;
            foreach (Row r in file.rows)
                if (r != null && !string.IsNullOrEmpty(r.model)) byCrow[r.crow] = r.model;
        }
    }
}
