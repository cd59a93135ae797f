using System.Collections.Generic;
using System.IO;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The named character effects of the effect table's "consts" (level up, skill learned,
    /// mount, mob death, ...): which effect file each plays, one-shot playback of it, and the
    /// element a weapon's state blow strikes with.
    /// </summary>
    public static class RanCharEffects
    {
        // Elements, in the skill tables' element slot order.
        public const int ElementSpirit = 0;
        public const int ElementFire = 1;
        public const int ElementIce = 2;
        public const int ElementElectric = 3;
        public const int ElementPoison = 4;
        public const int ElementStone = 5;
        public const int ElementMad = 6;
        public const int ElementStun = 7;
        public const int ElementCurse = 8;

        private static readonly HashSet<string> missingLogged = new HashSet<string>();

        /// <summary>The effect file of a named effect ("levelup.egp"); null when the table has none.</summary>
        public static string EgpFor(string key)
        {
            string file = RanCharEffectManifest.ConstOf(key);
            return string.IsNullOrEmpty(file) ? null : file;
        }

        /// <summary>The prefab name of a named effect: its file name without folder or extension.</summary>
        public static string PrefabFor(string key)
        {
            string file = EgpFor(key);
            return file == null ? null : Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
        }

        /// <summary>Plays a named effect once at a place; it is left in the world and removed when it has run.</summary>
        public static void PlayAt(string key, Vector3 position, Quaternion rotation)
        {
            string prefabName = PrefabFor(key);
            if (string.IsNullOrEmpty(prefabName)) return;
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + prefabName);
            if (prefab == null)
            {
                if (missingLogged.Add(prefabName))
                    Debug.Log("[CharFX] " + key + ": Effects/" + prefabName + " is not built - not shown.");
                return;
            }
            var fx = Object.Instantiate(prefab, position, rotation);
            fx.name = prefabName;
            Object.Destroy(fx, RanSkillEffects.Lifetime(fx));
        }

        /// <summary>The element a state blow strikes with: numbness is electric, a burn fire, a freeze ice, and the rest their own.</summary>
        public static int ElementOfBlow(int blow)
        {
            switch (blow)
            {
                case RanStateBlow.Numb: return ElementElectric;
                case RanStateBlow.Stun: return ElementStun;
                case RanStateBlow.Stone: return ElementStone;
                case RanStateBlow.Burn: return ElementFire;
                case RanStateBlow.Frozen: return ElementIce;
                case RanStateBlow.Mad: return ElementMad;
                case RanStateBlow.Poison: return ElementPoison;
                case RanStateBlow.Curse: return ElementCurse;
                default: return ElementSpirit;
            }
        }
    }
}
