using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The authored scale of each mob and skin model (Resources/Mobs/model-scales: model name to
    /// scale). A model without a row keeps scale 1.
    /// </summary>
    public static class RanModelScale
    {
        private const string TablePath = "Mobs/model-scales";

        private static Dictionary<string, float> scales;

        /// <summary>The scale of a model, by name with or without its ".chf" extension.</summary>
        public static float Of(string model)
        {
            if (string.IsNullOrEmpty(model)) return 1f;
            if (scales == null) Load();
            string key = Path.GetFileNameWithoutExtension(model.Replace('\\', '/'));
            return scales.TryGetValue(key, out float s) && s > 0f ? s : 1f;
        }

        private static void Load()
        {
            scales = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
            var asset = Resources.Load<TextAsset>(TablePath);
            var root = asset != null ? RanJson.Obj(RanJson.Parse(asset.text)) : null;
            if (root == null) return;
            foreach (var kv in root)
                if (kv.Value is System.IConvertible c)
                    scales[Path.GetFileNameWithoutExtension(kv.Key)] = c.ToSingle(CultureInfo.InvariantCulture);
        }
    }
}
