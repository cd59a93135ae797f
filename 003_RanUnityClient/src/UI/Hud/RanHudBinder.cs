/*
 * Copies the GameSession stats and the local player's map position into the touch HUD. Attach adds
 * or reuses the component on the HUD object and pushes once at once. After that, LateUpdate pushes
 * every frame, after normal updates, so values changed this frame are shown. Each value is cached
 * and sent only when it differs, except the minimap marker place and heading, which are sent every
 * frame.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Feeds the session into the touch HUD: HP, MP, SP and the EXP strip, the level, the map
    /// coordinates, the minimap picture and the player's place and heading on it. Values are
    /// pushed only when they change.
    /// </summary>
    public sealed class RanHudBinder : MonoBehaviour
    {
        private RanHudMobile hud;
        /// <summary>
        /// The -1 and int.MinValue starting values differ from any real reading, so the first Push
        /// sends everything; coordinates use int.MinValue because zero and negative values are
        /// valid.
        /// </summary>
        private int hp = -1, maxHp = -1, mp = -1, maxMp = -1, sp = -1, maxSp = -1, level = -1;
        private long exp = -1, expToNext = -1;
        private int coordX = int.MinValue, coordY = int.MinValue;
        private int minimapMap = int.MinValue;

        public static RanHudBinder Attach(RanHudMobile hud)
        {
            if (hud == null) return null;
            var binder = hud.gameObject.TryGetComponent(out RanHudBinder existingBinder) ? existingBinder : hud.gameObject.AddComponent<RanHudBinder>();
            binder.hud = hud;
            // The immediate push fills the HUD before the first LateUpdate.
            binder.Push();
            return binder;
        }

        private void LateUpdate()
        {
            Push();
        }

        private void Push()
        {
            if (hud == null) return;
            if (GameSession.Hp != hp || GameSession.MaxHp != maxHp)
            {
                hp = GameSession.Hp; maxHp = GameSession.MaxHp;
                hud.SetHp(hp, maxHp);
            }
            if (GameSession.Mp != mp || GameSession.MaxMp != maxMp)
            {
                mp = GameSession.Mp; maxMp = GameSession.MaxMp;
                hud.SetMp(mp, maxMp);
            }
            if (GameSession.Sp != sp || GameSession.MaxSp != maxSp)
            {
                sp = GameSession.Sp; maxSp = GameSession.MaxSp;
                hud.SetSp(sp, maxSp);
            }
            if (GameSession.Level != level)
            {
                level = GameSession.Level;
                hud.SetLevel(level);
            }
            if (GameSession.Exp != exp || GameSession.ExpToNext != expToNext)
            {
                exp = GameSession.Exp; expToNext = GameSession.ExpToNext;
                // The ratio is computed in double because both values are long; for example, 2500
                // of 10000 gives 0.25, and a zero or negative ExpToNext gives 0 instead of
                // dividing by zero.
                hud.SetExp(expToNext > 0 ? (float)((double)exp / expToNext) : 0f);
            }

            int mapId = GameSession.MapId;
            // The minimap picture is loaded only when the map changes; a null texture is passed on
            // when none is found.
            if (mapId != minimapMap)
            {
                minimapMap = mapId;
                hud.SetMinimap(MinimapTexture(mapId));
            }

            var me = PlayerMovement.LocalPlayer;
            // Without a local player, the coordinates and marker are left alone, but the stats
            // above have already been pushed.
            if (me == null) return;
            Vector3 pos = me.transform.position;
            // Coordinates are sent only when the map axis can convert the position and the
            // whole-number cell has changed.
            if (RanMapAxis.TryMapPos(mapId, pos, out int x, out int y) && (x != coordX || y != coordY))
            {
                coordX = x; coordY = y;
                hud.SetCoords(x, y);
            }
            if (RanMapAxis.TryMinimapUv(mapId, pos, out Vector2 uv)) hud.SetMinimapUv(uv);
            hud.SetMinimapFacing(me.transform.eulerAngles.y);
        }

        /// <summary>The map's own minimap picture, else the generic "&lt;map&gt;_minimap_00"; null when neither exists.</summary>
        private static Texture2D MinimapTexture(int mapId)
        {
            // The map's own texture name is tried first; the catalog name with the fixed
            // "_minimap_00" suffix is tried only if that load found nothing.
            RanMapAxis.Info info = RanMapAxis.Resolve(mapId);
            Texture2D tex = null;
            if (info != null && !string.IsNullOrEmpty(info.MinimapTexture))
                tex = Resources.Load<Texture2D>("UI/" + info.MinimapTexture);
            string name = RanMapCatalog.Resolve(mapId);
            if (tex == null && name != null) tex = Resources.Load<Texture2D>("UI/" + name + "_minimap_00");
            return tex;
        }
    }
}
