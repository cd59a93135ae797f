/*
 * Shows a top-centred duel panel on the HUD and a red ring in the world marking the duel area, all
 * driven by static RanPvpClient events and state. Attach creates the panel and Build makes the
 * labels and the Surrender button, then subscribes to the events; if a duel is already under way,
 * Build replays the start and fight handlers. While a duel runs, Update shows a countdown and then
 * a minutes:seconds clock, rewriting text only when the shown value changes. OnEnded removes the
 * ring and shows a result word for a few seconds, and OnDestroy unsubscribes.
 */
using System;
using RanUnityClient.Assets;
using RanUnityClient.UI.Hud.Atlas;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Duel status panel: 3-2-1-FIGHT, remaining time, winner result, the bound-area circle in the
    ///  world, and a Surrender button during the fight.</summary>
    public sealed class RanDuelBanner : MonoBehaviour
    {
        /// <summary>
        /// Build runs straight after AddComponent, so the labels exist before any event handler can
        /// touch them.
        /// </summary>
        public static RanDuelBanner Attach(Transform canvas)
        {
            GameObject go = new GameObject("DuelBanner", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = RanHudLayout.Pos("duelBanner");
            rt.sizeDelta = new Vector2(520f, 150f);
            RanDuelBanner duel = go.AddComponent<RanDuelBanner>();
            duel.Build();
            return duel;
        }

        private Text bigText;    // "3", "FIGHT!", "WIN"
        private Text clockText;  // partner / remaining time
        private Text schoolText; // school match score

        private GameObject surrenderGo;
        private LineRenderer circle;
        /// <summary>
        /// Time.time deadline for bigText; once running is false, Update hides the whole panel
        /// after it passes.
        /// </summary>
        private float bigUntil;
        private bool running;
        /// <summary>
        /// Cached partner name, so clockText is written only on change; null forces the next Update
        /// to rewrite it.
        /// </summary>
        private string lastPartner;

        private void Build()
        {
            bigText = MakeText("Big", new Vector2(0f, -8f), new Vector2(520f, 64f), 40, new Color(1f, 0.85f, 0.25f));
            clockText = MakeText("Clock", new Vector2(0f, -74f), new Vector2(520f, 30f), 18, new Color(0.95f, 0.95f, 0.97f));
            schoolText = MakeText("School", new Vector2(0f, -104f), new Vector2(520f, 30f), 20, new Color(0.55f, 0.85f, 1f));
            schoolText.gameObject.SetActive(false);

            // Surrender button — only visible while the fight runs.
            surrenderGo = new GameObject("Surrender", typeof(RectTransform), typeof(Image), typeof(Button));
            surrenderGo.transform.SetParent(transform, false);
            RectTransform srt = (RectTransform)surrenderGo.transform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 1f);
            srt.pivot = new Vector2(0.5f, 1f);
            srt.anchoredPosition = new Vector2(0f, -108f);
            srt.sizeDelta = new Vector2(120f, 36f);
            Image img = surrenderGo.GetComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.color = new Color(0.85f, 0.35f, 0.32f);
            // The button is active only between OnFight and OnEnded, so a give-up can only be sent
            // during the fight.
            surrenderGo.GetComponent<Button>().onClick.AddListener(RanPvpClient.SendGiveUp);
            Text st = MakeText("Label", Vector2.zero, srt.sizeDelta, 15, Color.white);
            st.transform.SetParent(surrenderGo.transform, false);
            st.text = Tr.T("ยอมแพ้");

            // Event handlers are static subscriptions and still fire while the object is inactive;
            // OnStarted, ShowBig and OnTeamChanged reactivate it.
            gameObject.SetActive(false);
            RanPvpClient.DuelStarted += OnStarted;
            RanPvpClient.DuelFightBegun += OnFight;
            RanPvpClient.DuelEnded += OnEnded;
            RanPvpClient.TeamChanged += OnTeamChanged;
            // A non-zero DuelPartner means a duel began before this panel existed, so its state is
            // rebuilt here.
            if (RanPvpClient.DuelPartner != 0)
            {
                OnStarted();
                if (RanPvpClient.DuelFighting) OnFight();
            }
        }

        private void OnDestroy()
        {
            RanPvpClient.DuelStarted -= OnStarted;
            RanPvpClient.DuelFightBegun -= OnFight;
            RanPvpClient.DuelEnded -= OnEnded;
            RanPvpClient.TeamChanged -= OnTeamChanged;
            // The ring is a separate scene root, not a child of the banner, so it must be
            // destroyed explicitly.
            if (circle != null) Destroy(circle.gameObject);
        }

        private Text MakeText(string name, Vector2 pos, Vector2 size, int fontSize, Color colour)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Text text = go.AddComponent<Text>();
            text.font = RanDraggableWindow.UiFont;
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = colour;
            // Labels ignore raycasts so the Surrender label does not swallow clicks meant for the
            // button.
            text.raycastTarget = false;
            Shadow sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return text;
        }

        /// <summary>
        /// int.MinValue never equals a real countdown or second count, so the first Update always
        /// writes the text.
        /// </summary>
        private int lastCountdown = int.MinValue;
        private int lastClockSecond = int.MinValue;

        private void OnStarted()
        {
            running = true;
            lastCountdown = lastClockSecond = int.MinValue;
            lastPartner = null;
            gameObject.SetActive(true);
            // Surrender stays hidden through the countdown; OnFight shows it.
            surrenderGo.SetActive(false);
            BuildCircle();
        }

        private void OnFight()
        {
            // During the fight, Update clears "FIGHT!" once the 1.6 s deadline passes.
            ShowBig("FIGHT!", 1.6f);
            surrenderGo.SetActive(true);
            RanAudioManager.Instance?.PlayUISound(720, 0.9f);
        }

        private void OnEnded(int end)
        {
            running = false;
            surrenderGo.SetActive(false);
            if (circle != null) { Destroy(circle.gameObject); circle = null; }
            string word;
            // End codes 1 and 5 show WIN, 2 and 6 show LOSE, 3 shows DRAW.
            switch (end)
            {
                case 1:
                case 5:
                    word = "WIN";
                    break;
                case 2:
                case 6:
                    word = "LOSE";
                    break;
                case 3:
                    word = "DRAW";
                    break;
                // Any other code hides the panel at once, with no result word.
                default:
                    word = string.Empty;
                    break;
            }
            // Because running is now false, Update hides the panel 3.5 s after the word appears.
            if (word.Length > 0)
            {
                ShowBig(word, 3.5f);
                clockText.text = string.Empty;
            }
            else gameObject.SetActive(false);
        }

        /// <summary>School shown by name.</summary>
        private static string SchoolTitle(int school)
        {
            // Any value other than 0 or 1, including negatives, falls through to "Phoenix".
            switch (school)
            {
                case 0: return "Sacred Gate";
                case 1: return "Mystic Peak";
                default: return "Phoenix";
            }
        }

        // ---- school match: each team's headcount — and who is still standing -----------------

        private void OnTeamChanged()
        {
            if (schoolText == null) return;
            // Outside a school match, or with both rosters empty, the line is hidden.
            if (!RanPvpClient.SchoolMatch || RanPvpClient.TeamMine.Count + RanPvpClient.TeamEnemy.Count == 0)
            {
                schoolText.gameObject.SetActive(false);
                return;
            }

            schoolText.gameObject.SetActive(true);
            // Mine left of the divider, theirs right: the whole "who is winning" answer is in
            // two numbers either side of it — no cross-reading the two rosters.
            schoolText.text = string.Format("{0}  {1}  :  ", SchoolTitle(RanPvpClient.MySchool), RanPvpClient.TeamMine.Count)
                + string.Format("{0}  {1}", RanPvpClient.TeamEnemy.Count, SchoolTitle(RanPvpClient.EnemySchool));
            // Each roster change resets alpha to full; Update then fades it by one per second down
            // to 0.4.
            schoolFlash = 1f;
            gameObject.SetActive(true);
        }

        private void ShowBig(string text, float seconds)
        {
            bigText.text = text;
            bigUntil = Time.time + seconds;
            gameObject.SetActive(true);
        }

        private float schoolFlash;

        private void Update()
        {
            // Schoolmates getting picked off: a brief flash on the line.
            if (schoolText != null && schoolText.gameObject.activeSelf)
            {
                // Example: 0.3 s after a change the alpha is 0.7; from 0.6 s on it stays at 0.4.
                schoolFlash = Mathf.Max(0.4f, schoolFlash - Time.deltaTime);
                Color c = schoolText.color;
                c.a = schoolFlash;
                schoolText.color = c;
            }

            // After the duel ends, only the result-word deadline matters.
            if (!running)
            {
                if (Time.time >= bigUntil) gameObject.SetActive(false);
                return;
            }
            if (!RanPvpClient.DuelFighting)
            {
                // CeilToInt rounds up: 2.3 s left shows "3" and 0.2 s shows "1"; at or past the
                // start time the value is 0 or less, and the text is cleared.
                int countdown = Mathf.CeilToInt(RanPvpClient.DuelFightAt - Time.time);
                if (countdown != lastCountdown)
                {
                    lastCountdown = countdown;
                    bigText.text = countdown > 0 ? countdown.ToString() : string.Empty;
                }
                if (RanPvpClient.DuelPartnerName != lastPartner)
                {
                    lastPartner = RanPvpClient.DuelPartnerName;
                    clockText.text = lastPartner;
                }
                // Resetting the sentinel makes the clock redraw on the first fighting frame.
                lastClockSecond = int.MinValue;
            }
            else
            {
                if (Time.time >= bigUntil) bigText.text = string.Empty;
                // The cast truncates and the clamp stops at zero: 125.7 s gives 125, so m = 2 and
                // s = 5, shown as "Name  02:05".
                int remaining = (int)Mathf.Max(0f, RanPvpClient.DuelEndAt - Time.time);
                if (remaining != lastClockSecond || RanPvpClient.DuelPartnerName != lastPartner)
                {
                    lastClockSecond = remaining;
                    lastPartner = RanPvpClient.DuelPartnerName;
                    int m = remaining / 60, s = remaining % 60;
                    clockText.text = string.Format("{0}  {1:00}:{2:00}", lastPartner, m, s);
                }
            }
        }

        // ---- bound-area circle in the world ------------------------------------------------

        private void BuildCircle()
        {
            // The ring is drawn only for a bound duel.
            if (!RanPvpClient.DuelBound) return;
            // Replaces any ring left from an earlier start.
            if (circle != null) Destroy(circle.gameObject);
            GameObject go = new GameObject("DuelBound");
            circle = go.AddComponent<LineRenderer>();
            circle.loop = true;
            circle.useWorldSpace = true;
            circle.widthMultiplier = 1.6f;
            circle.material = new Material(Shader.Find("Sprites/Default"));
            // Both ends one colour: a gradient across a ring just looks like damage.
            circle.startColor = circle.endColor = new Color(1f, 0.35f, 0.25f, 0.85f);
            const int segments = 96;
            circle.positionCount = segments;
            Vector3 c = RanPvpClient.DuelCenter;
            // The radius is fixed at 140 world units, and the ring floats 1.5 above the centre's
            // height.
            float r = 140f;
            for (int i = 0; i < segments; i++)
            {
                // 96 points spaced 2π/96 apart (3.75°); with loop set, the last point joins the
                // first.
                float a = i * Mathf.PI * 2f / segments;
                circle.SetPosition(i, new Vector3(c.x + Mathf.Cos(a) * r, c.y + 1.5f, c.z + Mathf.Sin(a) * r));
            }
        }
    }
}
