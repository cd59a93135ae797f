using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-effect parameters from the effect table's "params" (keyed by the effect prefab name,
    /// e.g. a projectile's "flightTime", "colorStart", "colorEnd"). A missing effect or field
    /// gives the caller's default.
    /// </summary>
    public static class RanEffectParams
    {
        public static float Float(string prefab, string key, float def)
        {
            var p = RanCharEffectManifest.ParamsOf(Clean(prefab));
            if (p == null || !p.TryGetValue(key, out object v) || !(v is System.IConvertible c)) return def;
            try { return c.ToSingle(CultureInfo.InvariantCulture); }
            catch (System.Exception) { return def; }
        }

        /// <summary>A colour of [r, g, b] or [r, g, b, a] in 0..1.</summary>
        public static Color Colour(string prefab, string key, Color def)
        {
            var p = RanCharEffectManifest.ParamsOf(Clean(prefab));
            if (p == null || !p.TryGetValue(key, out object v) || !(v is List<object> list) || list.Count < 3) return def;
            float At(int i, float d) => i < list.Count && list[i] is System.IConvertible c ? c.ToSingle(CultureInfo.InvariantCulture) : d;
            return new Color(At(0, def.r), At(1, def.g), At(2, def.b), At(3, 1f));
        }

        /// <summary>An instance name such as "ASN0004(Clone)" names the prefab "ASN0004".</summary>
        private static string Clean(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return prefab;
            int clone = prefab.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return (clone >= 0 ? prefab.Substring(0, clone) : prefab).Trim();
        }
    }
}
