using UnityEngine;

namespace RanUnityClient.World
{
    /// /shadow chat command. Rotates the shadow setup through three
    /// states so players can pick the look that runs smoothly on their
    /// device:
    ///   0 - off (lowest GPU load, flat lighting)
    ///   1 - map shadow (map geometry casts onto itself and receives
    ///       shadows; the default look)
    ///   2 - character-only shadow (map ignores shadow cast/receive, so only
    ///       the players and monsters' own shadows appear)
    public static class RanShadowToggle
    {
        private const int GroundLayer = 8;

        /// <summary>
        /// Accepts a number 0-2 (clamped), or cycles one step from the
        /// current state when the argument is not a number. Applies
        /// immediately - no map reload.
        /// </summary>
        public static string Apply(string arg)
        {
            // A non-numeric argument cycles 1 → 2 → 0 → 1.
            if (!int.TryParse(arg, out int requested))
                requested = (mode + 1) % 3;

            // Numbers out of range clamp, e.g. "5" gives 2 and "-1" gives 0.
            mode = Mathf.Clamp(requested, 0, 2);

            int lights = 0;
            // Only objects present now are changed. Anything spawned later keeps its prefab
            // settings.
            var ls = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < ls.Length; i++)
            {
                if (ls[i].type != LightType.Directional) continue;
                // Only directional lights change. Other lights keep their own shadow setting.
                ls[i].shadows = mode == 0 ? LightShadows.None : RanSoftLook.SunShadows;
                lights++;
            }

            int renderers = 0;
            var rs = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            for (int i = 0; i < rs.Length; i++)
            {
                // Only ground-layer renderers change. Character and monster renderers keep their
                // settings, which is what lets mode 2 show their shadows alone.
                if (rs[i].gameObject.layer != GroundLayer) continue;
                rs[i].shadowCastingMode = mode == 2
                    ? UnityEngine.Rendering.ShadowCastingMode.Off
                    : UnityEngine.Rendering.ShadowCastingMode.On;
                rs[i].receiveShadows = mode != 2;
                renderers++;
            }

            string what = mode == 0 ? Tr.T("ปิดเงาทั้งหมด")
                        : mode == 1 ? Tr.T("เงาปกติ (แมพทอดและรับเงา)")
                        : Tr.T("เงาเฉพาะตัวละคร (แมพไม่ทอด/ไม่รับเงา)");
            return Tr.F("/shadow {0}: {1} - ไฟ {2} ดวง, พื้นผิว {3} ชิ้น",
                mode, what, lights, renderers);
        }

        /// 0/1/2 - see the class summary. Starts at 1, the default look.
        private static int mode = 1;
    }
}
