using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The ring on the ground that shows how far the auto-battle bot hunts around its anchor.
    /// Shown while the bot window is open or the bot runs; a timed show (when the bot starts)
    /// fades after a few seconds unless the window keeps it up.
    /// </summary>
    public sealed class RanBotRangeVisualizer : MonoBehaviour
    {
        public static RanBotRangeVisualizer Instance { get; private set; }

        private Transform ring;
        private Transform follow;
        private Vector3? anchor;
        private float radius;
        private float hideAt = -1f;

        /// <summary>The radius shown now, 0 when hidden.</summary>
        public float ShownRadius => ring != null && ring.gameObject.activeSelf ? radius : 0f;

        public static RanBotRangeVisualizer Attach(Transform worldRoot, Transform player)
        {
            var go = new GameObject("BotRange");
            go.transform.SetParent(worldRoot, false);
            var v = go.AddComponent<RanBotRangeVisualizer>();
            v.follow = player;
            v.ring = new GameObject("Ring").transform;
            v.ring.SetParent(go.transform, false);
            v.ring.gameObject.SetActive(false);
            Instance = v;
            return v;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Shows the ring at <paramref name="range"/>; with <paramref name="seconds"/> above 0 it hides itself after that long.</summary>
        public void Show(float range, float seconds = 0f)
        {
            radius = Mathf.Max(0f, range);
            hideAt = seconds > 0f ? Time.unscaledTime + seconds : -1f;
            ring.gameObject.SetActive(radius > 0f);
            Place();
        }

        public void Hide()
        {
            hideAt = -1f;
            ring.gameObject.SetActive(false);
        }

        /// <summary>Hides the ring unless the bot runs within a range (it then keeps showing where it hunts).</summary>
        public void HideIfNotRunning()
        {
            if (RanBotSettings.Running && !RanBotSettings.WholeMap && hideAt < 0f) return;
            Hide();
        }

        /// <summary>The bot's anchor, where the ring is centred while the bot keeps to it; null follows the player.</summary>
        public void SetAnchor(Vector3? at)
        {
            anchor = at;
            Place();
        }

        private void LateUpdate()
        {
            if (ring == null || !ring.gameObject.activeSelf) return;
            if (hideAt > 0f && Time.unscaledTime >= hideAt)
            {
                hideAt = -1f;
                // After the timed show the ring stays only while the bot hunts within a range.
                if (!RanBotSettings.Running || RanBotSettings.WholeMap) { ring.gameObject.SetActive(false); return; }
            }
            Place();
        }

        private void Place()
        {
            if (ring == null) return;
            Vector3 centre = anchor ?? (follow != null ? follow.position : Vector3.zero);
            ring.position = RanLandAim.DropToGround(centre, centre.y) + Vector3.up * 0.05f;
            ring.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
        }
    }
}
