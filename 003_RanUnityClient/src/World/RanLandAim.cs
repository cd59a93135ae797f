using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// Choosing the landing point of a ground skill: a ring follows the pointer over the ground
    /// until a click (or tap) places it; a right click, Escape or pressing the skill again
    /// cancels. The point chosen for the next cast waits in <see cref="PendingPoint"/>, which the
    /// skill request takes and clears.
    /// </summary>
    public sealed class RanLandAim : MonoBehaviour
    {
        private const int GroundMask = 1 << WorldNet.GroundLayer;
        private const float ProbeAbove = 40f;
        private const float ProbeDepth = 400f;

        /// <summary>The ground point the next skill request carries, or null.</summary>
        public static Vector3? PendingPoint;

        /// <summary>Whether a ring is out waiting for its point.</summary>
        public static bool Active => instance != null && instance.skill != null;

        private static RanLandAim instance;

        private RanSkillTable.Skill skill;
        private int level;
        private Action<Vector3> chosen;
        private float reach;
        private Transform ring;
        private int armedFrame;

        /// <summary>
        /// Puts a ring out for <paramref name="s"/>; <paramref name="onChosen"/> gets the placed
        /// point. False when no ring can be shown (no camera or no caster), so the caller casts
        /// without a point.
        /// </summary>
        public static bool Begin(RanSkillTable.Skill s, int lvl, Action<Vector3> onChosen)
        {
            if (s == null || onChosen == null) return false;
            PlayerMovement caster = PlayerMovement.LocalPlayer;
            if (caster == null || Camera.main == null) return false;
            if (instance == null)
            {
                var go = new GameObject("RanLandAim");
                instance = go.AddComponent<RanLandAim>();
            }
            instance.skill = s;
            instance.level = lvl;
            instance.chosen = onChosen;
            instance.reach = Mathf.Max(1f, s.TarRange + (s.ImpactSide == RanSkillTable.SideEnemy ? Network.GameSession.SkillTarRangeAll : 0f));
            // The press that opened the ring must not place it in the same frame.
            instance.armedFrame = Time.frameCount;
            instance.ShowRing(caster.transform.position);
            return true;
        }

        /// <summary>Whether the ring out now belongs to this skill.</summary>
        public static bool IsAiming(RanSkillTable.Skill s)
        {
            return Active && s != null && instance.skill.MainId == s.MainId && instance.skill.SubId == s.SubId;
        }

        public static void Cancel()
        {
            if (instance == null) return;
            instance.skill = null;
            instance.chosen = null;
            if (instance.ring != null) instance.ring.gameObject.SetActive(false);
        }

        /// <summary>The ground under the pointer, when the pointer is over the world and not over the UI.</summary>
        public static bool TryPointUnderCursor(out Vector3 point)
        {
            point = Vector3.zero;
            Camera cam = Camera.main;
            if (cam == null || Mouse.current == null) return false;
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return false;
            Vector2 at = Mouse.current.position.ReadValue();
            Ray ray = cam.ScreenPointToRay(new Vector3(at.x, at.y, 0f));
            if (!Physics.Raycast(ray, out RaycastHit hit, 100000f, GroundMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// The point moved onto the ground below or above it; unchanged height (<paramref name="fallbackY"/>)
        /// when no ground is found.
        /// </summary>
        public static Vector3 DropToGround(Vector3 point, float fallbackY)
        {
            var from = new Vector3(point.x, Mathf.Max(point.y, fallbackY) + ProbeAbove, point.z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, ProbeDepth, GroundMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return new Vector3(point.x, fallbackY, point.z);
        }

        private void Update()
        {
            if (skill == null) return;
            PlayerMovement caster = PlayerMovement.LocalPlayer;
            if (caster == null || Network.GameSession.IsDown)
            {
                Cancel();
                return;
            }
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if ((kb != null && kb.escapeKey.wasPressedThisFrame) || (mouse != null && mouse.rightButton.wasPressedThisFrame))
            {
                Cancel();
                return;
            }
            if (!TryPointUnderCursor(out Vector3 point)) return;
            point = Clamp(caster.transform.position, point);
            ShowRing(point);
            if (Time.frameCount == armedFrame || mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            Action<Vector3> done = chosen;
            Cancel();
            done?.Invoke(point);
        }

        /// <summary>Keeps the point within the skill's reach of the caster, on the ground.</summary>
        private Vector3 Clamp(Vector3 from, Vector3 point)
        {
            Vector3 flat = point - from;
            flat.y = 0f;
            if (flat.magnitude <= reach) return point;
            return DropToGround(from + flat.normalized * reach, from.y);
        }

        private void ShowRing(Vector3 at)
        {
            if (ring == null)
            {
                ring = new GameObject("LandAimRing").transform;
                ring.SetParent(transform, false);
            }
            ring.gameObject.SetActive(true);
            ring.position = at + Vector3.up * 0.05f;
            float size = Mathf.Max(1f, skill != null && skill.At(level) != null ? skill.At(level).Range * 0.1f : 1f);
            ring.localScale = new Vector3(size, 1f, size);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
