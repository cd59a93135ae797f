/*
 * Shows a talk button over the nearest talkable NPC while the mobile HUD exists. Each frame it
 * looks up the main camera and the player-tagged object until they are found, then rescans through
 * WorldNet at a fixed interval. The button is built once under the HUD on first need and placed at
 * the NPC's projected screen point. shownFor holds the NPC id, 0 meaning none, and the click
 * handler reads it at tap time, so a tap opens whichever NPC is current then.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    // On-screen talk button for the mobile HUD, anchored above the nearest talkable
    // NPC; tapping it opens that NPC's dialogue.
    public sealed class RanNpcPrompt : MonoBehaviour
    {
        /// <summary>
        /// Search radius around the player position passed to NearestTalkableNpc.
        /// </summary>
        private const float PlayerRadius = 5f;
        /// <summary>
        /// Seconds between scans; frames in between reuse the last result.
        /// </summary>
        private const float ScanEvery = 0.2f;

        private RectTransform button;
        private Text label;
        private Transform player;
        private Camera cam;
        private int shownFor;
        /// <summary>
        /// Starts at 0, so the first frame with camera and player scans at once.
        /// </summary>
        private float nextScan;

        private void Update()
        {
            if (RanHudMobile.Instance == null)
            {
                return;
            }

            if (cam == null)
            {
                cam = Camera.main;
            }

            if (player == null)
            {
                GameObject p = GameObject.FindWithTag("Player");
                player = p != null ? p.transform : null;
            }

            if (cam == null || player == null || WorldNet.Instance == null)
            {
                Hide();
                return;
            }

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + ScanEvery;
                // Records the returned NPC id, where 0 means none is in range.
                shownFor = WorldNet.Instance.NearestTalkableNpc(player.position, PlayerRadius);
            }

            if (shownFor == 0)
            {
                Hide();
                return;
            }

            // The NPC may be known but have no transform, for example while it is not spawned, and
            // then the button is hidden.
            Transform root = WorldNet.Instance.MobRoot(shownFor);
            if (root == null)
            {
                Hide();
                return;
            }

            Ensure();

            // Float it just above the head, scaled by the actor's body height.
            float height = WorldNet.Instance.MobBodyHeight(shownFor);
            // e.g. a body height of 2 puts the anchor 3.1 above the root.
            Vector3 anchor = root.position + new Vector3(0f, height * 1.55f, 0f);
            Vector3 sp = cam.WorldToScreenPoint(anchor);
            // A point behind the camera projects with non-positive z, and its x and y would be
            // misleading, so the button is hidden.
            if (sp.z <= 0f)
            {
                button.gameObject.SetActive(false);
                return;
            }

            button.gameObject.SetActive(true);
            button.position = sp;
        }

        private void Hide()
        {
            if (button != null)
            {
                button.gameObject.SetActive(false);
            }
        }

        private void Ensure()
        {
            if (button != null)
            {
                return;
            }

            // Runs once; later calls return early because button is kept.
            GameObject go = new("NpcTalkPrompt", typeof(RectTransform));
            go.transform.SetParent(RanHudMobile.Instance.transform, false);
            button = go.GetComponent<RectTransform>();
            button.sizeDelta = new Vector2(104f, 44f);

            Image img = go.AddComponent<Image>();
            img.color = new Color(0.10f, 0.45f, 0.20f, 0.92f);
            img.raycastTarget = true;

            GameObject txt = new("Label", typeof(RectTransform));
            txt.transform.SetParent(go.transform, false);
            RectTransform tr = txt.GetComponent<RectTransform>();
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            // The label stretches to fill the whole button.
            tr.offsetMin = tr.offsetMax = Vector2.zero;
            label = txt.AddComponent<Text>();
            label.font = RanFont.Main;
            label.fontSize = 20;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.text = Tr.T("คุย");
            // Lets taps fall through the text to the button image, which is the raycast target.
            label.raycastTarget = false;

            Button b = go.AddComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(() =>
            {
                // Checked again at tap time because the prompt may have cleared between the last
                // frame and the click.
                if (shownFor != 0)
                {
                    RanQuestState.SendNpcTalkOpen(shownFor);
                }
            });
        }
    }
}
