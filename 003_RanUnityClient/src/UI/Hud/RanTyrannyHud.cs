/*
 * Shows a top-centre war board while RanCtfWarClient reports the player on the battlefield, and
 * redraws its rich text at most twice a second. Create builds a full-screen holder with the board
 * panel hidden. Update shows or hides the panel to follow InBattleField. Draw reads the remaining
 * seconds, each school's player count and each pillar's owner and pools from RanCtfWarClient on
 * every pass, so the board keeps no war state of its own.
 */
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The school war (tyranny) board at the top of the HUD while on the battlefield: time left,
    /// each school's players and who holds each pillar with its capture pools. The war board
    /// places itself under the "Board" child of this HUD.
    /// </summary>
    public sealed class RanTyrannyHud : MonoBehaviour
    {
        private RectTransform board;
        private Text text;
        private float nextDraw;

        public static RanTyrannyHud Create(RectTransform parent, float hudScale = 1f)
        {
            var go = new GameObject("RanTyrannyHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var hud = go.AddComponent<RanTyrannyHud>();
            // The scale is floored at 0.8, so a hudScale of 0.5 still builds the panel at 0.8.
            float s = Mathf.Max(0.8f, hudScale);
            hud.board = RanHudPanelText.Panel(rt, "Board", new Vector2(0.5f, 1f), new Vector2(0f, -70f),
                new Vector2(520f, 120f), s, out hud.text, 17);
            // The panel starts hidden; Update shows it on the first frame the battlefield flag is
            // true.
            hud.board.gameObject.SetActive(false);
            return hud;
        }

        private void Update()
        {
            bool show = RanCtfWarClient.InBattleField;
            // Resetting nextDraw whenever the panel is shown or hidden makes the first frame after
            // showing draw at once, instead of waiting out an old half-second.
            if (board.gameObject.activeSelf != show) { board.gameObject.SetActive(show); nextDraw = 0f; }
            if (!show || Time.unscaledTime < nextDraw) return;
            // Time.unscaledTime keeps the half-second refresh running even when timeScale is
            // paused or slowed.
            nextDraw = Time.unscaledTime + 0.5f;
            Draw();
        }

        private void Draw()
        {
            // A negative remainder is clamped to 0, so the clock reads 0:00; 125 seconds becomes
            // 2:05 through t / 60 and t % 60 padded to two digits.
            int t = Mathf.Max(0, RanCtfWarClient.BattleRemainSec);
            var sb = new StringBuilder();
            sb.Append(Tr.F("ศึกชิงเสา · เหลือ {0}", $"{t / 60}:{t % 60:00}")).Append('\n');
            // Schools 0 to 2 are drawn on one line, each in its own colour. PlayerCounts is
            // indexed by the same number, so it needs at least three entries.
            for (int school = 0; school < 3; school++)
            {
                if (school > 0) sb.Append("   ");
                sb.Append("<color=#").Append(RanHudPanelText.Hex(RanCtfWarClient.SchoolColorOf(school))).Append('>')
                  .Append(RanCtfWarClient.SchoolNameOf(school)).Append(' ').Append(RanCtfWarClient.PlayerCounts[school])
                  .Append("</color>");
            }
            sb.Append('\n');
            for (int i = 0; i < RanCtfWarClient.Pillars.Length; i++)
            {
                RanCtfWarClient.PillarInfo pillar = RanCtfWarClient.Pillars[i];
                if (i > 0) sb.Append("   ");
                sb.Append(Tr.F("เสา {0}: ", i + 1));
                // A negative Owner means no school holds the pillar.
                if (pillar.Owner >= 0)
                    sb.Append("<color=#").Append(RanHudPanelText.Hex(RanCtfWarClient.SchoolColorOf(pillar.Owner))).Append('>')
                      .Append(RanCtfWarClient.SchoolNameOf(pillar.Owner)).Append("</color>");
                else sb.Append(Tr.T("ว่าง"));
                // Pools are printed only when at least three are present, as for example
                // "(40/35/25)". A null or shorter array leaves just the owner.
                if (pillar.PoolPct != null && pillar.PoolPct.Length >= 3)
                    sb.Append(" (").Append(pillar.PoolPct[0]).Append('/').Append(pillar.PoolPct[1]).Append('/').Append(pillar.PoolPct[2]).Append(')');
            }
            text.text = sb.ToString();
        }
    }
}
