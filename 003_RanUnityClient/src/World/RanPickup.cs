using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The pickup button: takes the nearest drop in reach, or walks to the nearest one close by
    /// and takes it on arrival.
    /// </summary>
    public sealed class RanPickup : MonoBehaviour
    {
        /// <summary>A drop this close is taken where the body stands.</summary>
        public const float Reach = 30f;
        /// <summary>A drop this close is walked to first.</summary>
        public const float SearchRange = 200f;
        private const float GiveUpSeconds = 8f;

        private static RanPickup walker;
        private int pendingDrop;
        private float pendingUntil;

        public static void PickUpNearest()
        {
            var me = PlayerMovement.LocalPlayer;
            var drops = RanGroundDrops.Instance;
            var net = WorldNet.Instance;
            if (me == null || drops == null || net == null) return;

            Vector3 from = me.transform.position;
            int near = drops.NearestDrop(from, Reach, out _);
            if (near != 0)
            {
                net.SendPickupItem(near, false);
                return;
            }
            int far = drops.NearestDrop(from, SearchRange, out Vector3 at);
            if (far == 0) return;
            me.WalkTo(at);
            if (walker == null) walker = me.gameObject.AddComponent<RanPickup>();
            walker.pendingDrop = far;
            walker.pendingUntil = Time.time + GiveUpSeconds;
        }

        private void Update()
        {
            if (pendingDrop == 0) return;
            var me = PlayerMovement.LocalPlayer;
            var drops = RanGroundDrops.Instance;
            var net = WorldNet.Instance;
            // A new order from the player, the time running out or the drop gone ends the walk's pickup.
            if (me == null || drops == null || net == null || Time.time > pendingUntil || me.IsPlayerSteering)
            {
                pendingDrop = 0;
                return;
            }
            int near = drops.NearestDrop(me.transform.position, Reach, out _);
            if (near != pendingDrop) return;
            net.SendPickupItem(near, false);
            pendingDrop = 0;
        }

        private void OnDestroy()
        {
            if (walker == this) walker = null;
        }
    }
}
