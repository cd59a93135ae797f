using System.Collections.Generic;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// The local character's body. The stick, the movement keys, a walk order (a click on the
    /// large map) and the combat chase all move it here, through the CharacterController and,
    /// when the map has one, bounded by the level's navigation mesh. The animator's "Speed"
    /// float follows the pace: 1 for a run, 0.5 for a walk, 0 standing.
    /// </summary>
    public sealed class PlayerMovement : MonoBehaviour
    {
        /// <summary>Run pace in world units per second, the pace remote bodies are assumed to run at.</summary>
        private const float BaseRunSpeed = 48f;
        /// <summary>A walk is 22/52 of a run, the same ratio remote bodies use for a walk cycle.</summary>
        private const float WalkFraction = 0.42307696f;
        private const float TurnRate = 12f;
        private const float StickDeadZone = 0.15f;

        public static PlayerMovement LocalPlayer { get; private set; }

        public Animator Animator { get; private set; }

        /// <summary>Written every frame by the HUD's stick relay; zero when the stick is released.</summary>
        public Vector2 JoystickInput { get; set; }

        public float RunSpeed => BaseRunSpeed;
        public float WalkSpeed => BaseRunSpeed * WalkFraction;

        /// <summary>How close a walk or a chase must come to its point to count as arrived.</summary>
        public float ArrivalRadius { get; private set; } = 2f;

        /// <summary>True while a server push or pull carries the body.</summary>
        public bool IsPushed => pushActive;

        /// <summary>True while combat closes on a target (<see cref="MoveTo"/>).</summary>
        public bool IsChasing => hasGoal && goalIsChase;

        /// <summary>True while the player's own order moves the body: the stick, the keys or a walk order.</summary>
        public bool IsPlayerMoving => IsPlayerSteering || (hasGoal && !goalIsChase);

        /// <summary>True while the stick or the movement keys are held.</summary>
        public bool IsPlayerSteering => steering;

        /// <summary>Pace of the last frame, in world units per second.</summary>
        public float CurrentSpeed { get; private set; }

        /// <summary>Whether the last frame's move was a run.</summary>
        public bool IsRunning { get; private set; }

        private Transform cameraTransform;
        private CharacterController body;
        private RanNavMesh nav;
        private int navCell = -1;
        private int groundMask = ~0;
        private float height = 20f;
        private bool combatMode;

        private bool steering;
        private bool hasGoal;
        private bool goalIsChase;
        private Vector3 goal;
        private float goalStandoff;
        private readonly List<Vector3> route = new List<Vector3>();
        private readonly RanNavPath navPath = new RanNavPath();

        private bool pushActive;
        private Vector3 pushTarget;
        private float pushSpeed;
        private float pushUntil;
        private bool pushAnimate;

        private void Awake()
        {
            LocalPlayer = this;
            body = GetComponent<CharacterController>();
        }

        private void OnDestroy()
        {
            if (LocalPlayer == this) LocalPlayer = null;
        }

        public void SetAnimator(Animator animator)
        {
            Animator = animator;
        }

        /// <summary>Arrival and probe distances follow the measured body height.</summary>
        public void ScaleTo(float bodyHeight)
        {
            height = bodyHeight > 0.01f ? bodyHeight : 20f;
            ArrivalRadius = Mathf.Max(1f, height * 0.1f);
        }

        public void SetGroundMask(int mask)
        {
            groundMask = mask;
        }

        public void SetCamera(Transform cam)
        {
            cameraTransform = cam;
        }

        /// <summary>Walking is bounded by this mesh from now on; the body is placed on it at <paramref name="at"/>.</summary>
        public void SetNavMesh(RanNavMesh mesh, Vector3 at)
        {
            nav = mesh;
            navCell = -1;
            if (nav == null) return;
            navCell = nav.NearestCell(at);
            if (navCell < 0) return;
            Vector3 placed = nav.ClampToCell(navCell, at);
            placed.y = nav.HeightAt(navCell, placed);
            transform.position = placed;
        }

        /// <summary>The player's own walk order, e.g. a click on the large map or on the ground.</summary>
        public void WalkTo(Vector3 worldPos)
        {
            CombatController.Instance?.OnPlayerMoveOrder();
            SetGoal(worldPos, 0f, false);
        }

        /// <summary>Combat's chase: walk until within <paramref name="standoff"/> of the point.</summary>
        public void MoveTo(Vector3 dest, float standoff = 0f)
        {
            // A chase never overrides the player's own steering.
            if (steering) return;
            // The same point again keeps the route already planned.
            if (hasGoal && goalIsChase && (dest - goal).sqrMagnitude < 1f && Mathf.Approximately(standoff, goalStandoff))
                return;
            SetGoal(dest, standoff, true);
        }

        /// <summary>Stop where the body stands; the player's steering is left alone.</summary>
        public void HoldPosition()
        {
            ClearGoal();
        }

        public void StopChase()
        {
            if (hasGoal && goalIsChase) ClearGoal();
        }

        /// <summary>Weapon drawn (true) or sheathed; a drawn body walks into a fight instead of strolling.</summary>
        public void SetCombatMode(bool drawn)
        {
            combatMode = drawn;
        }

        /// <summary>Whether nothing of the level stands between the body and the point.</summary>
        public bool HasClearShot(Vector3 target)
        {
            if (nav == null || navCell < 0) return true;
            int targetCell = nav.NearestCell(target);
            if (targetCell < 0) return true;
            return nav.LineOfSightTest(navCell, transform.position, targetCell, target);
        }

        /// <summary>A server push or pull: the body slides straight to the point at that pace, or jumps there.</summary>
        public void BeginPushPull(Vector3 pos, float speed, bool animate)
        {
            ClearGoal();
            pushTarget = pos;
            pushAnimate = animate;
            if (speed <= 0f)
            {
                Place(pos);
                pushActive = false;
                return;
            }
            pushSpeed = Mathf.Max(1f, speed);
            pushUntil = Time.time + Vector3.Distance(transform.position, pos) / pushSpeed + 0.5f;
            pushActive = true;
        }

        private void SetGoal(Vector3 dest, float standoff, bool chase)
        {
            goal = dest;
            goalStandoff = Mathf.Max(0f, standoff);
            goalIsChase = chase;
            hasGoal = true;
            PlanRoute(dest);
        }

        private void ClearGoal()
        {
            hasGoal = false;
            goalIsChase = false;
            route.Clear();
        }

        private void PlanRoute(Vector3 dest)
        {
            route.Clear();
            if (nav != null && navCell >= 0)
            {
                int endCell = nav.NearestCell(dest);
                if (endCell >= 0)
                {
                    Vector3 end = nav.ClampToCell(endCell, dest);
                    if (nav.FindPath(navPath, transform.position, navCell, end, endCell))
                    {
                        // The first waypoint is where the body stands; smoothing skips the corners
                        // that are already in sight.
                        int i = 0;
                        while (i < navPath.Count - 1)
                        {
                            i = Mathf.Min(navPath.GetFurthestVisibleWayPoint(i), navPath.Count - 1);
                            route.Add(navPath[i].Position);
                        }
                        return;
                    }
                }
            }
            route.Add(dest);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            if (pushActive)
            {
                TickPush(dt);
                return;
            }

            // The fallen body does not move.
            if (Network.GameSession.IsDown)
            {
                steering = false;
                ClearGoal();
                SetAnimSpeed(0f, dt);
                CurrentSpeed = 0f;
                return;
            }

            ReadGroundTap();
            Vector3 input = ReadSteering();
            bool wasSteering = steering;
            steering = input.sqrMagnitude > 0f;
            if (steering && !wasSteering)
            {
                // Taking the stick is a new order: it drops a walk, a chase and any reserved cast.
                ClearGoal();
                CombatController.Instance?.OnPlayerMoveOrder();
            }

            bool run = RanMoveMode.Running || combatMode && !steering;
            float pace = run ? RunSpeed : WalkSpeed;
            Vector3 step = Vector3.zero;

            if (steering)
            {
                float amount = Mathf.Clamp01(input.magnitude);
                step = input.normalized * pace * amount * dt;
            }
            else if (hasGoal)
            {
                step = StepTowardGoal(pace * dt);
            }

            Vector3 flat = new Vector3(step.x, 0f, step.z);
            if (flat.sqrMagnitude > 1e-8f)
            {
                MoveBody(flat);
                Quaternion want = Quaternion.LookRotation(flat.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, want, Mathf.Clamp01(dt * TurnRate));
                CurrentSpeed = flat.magnitude / dt;
                IsRunning = run;
                SetAnimSpeed(run ? 1f : 0.5f, dt);
            }
            else
            {
                CurrentSpeed = 0f;
                SetAnimSpeed(0f, dt);
            }
        }

        /// <summary>
        /// A tap or left click on the ground (the option "tap the ground to move") is a walk order
        /// to the point under it; a tap on the HUD, on a mob, an NPC or a player, or while a
        /// ground-aimed skill waits for its point, is left to those.
        /// </summary>
        private void ReadGroundTap()
        {
            if (!RanPointerGesture.TapReleasedThisFrame(out Vector2 screen, out bool overUi) || overUi) return;
            if (!RanGameOptions.TapToMove || RanLandAim.Active || RanPointerGesture.IsOverUI(screen)) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(screen);
            if (WorldNet.Instance != null && WorldNet.Instance.TryPickNearest(ray, out _, out _) != WorldNet.PickKind.Nothing)
                return;
            if (Physics.Raycast(ray, out RaycastHit hit, 100000f, groundMask, QueryTriggerInteraction.Ignore))
                WalkTo(hit.point);
        }

        /// <summary>The stick and the movement keys, turned by the camera's heading.</summary>
        private Vector3 ReadSteering()
        {
            Vector2 v = JoystickInput;
            if (v.sqrMagnitude < StickDeadZone * StickDeadZone) v = Vector2.zero;

            Keyboard kb = Keyboard.current;
            if (kb != null && !RanControlMode.IsClassic && !RanHotkeys.TypingIntoUi() && !RanOptionWindow.IsOpen)
            {
                Vector2 k = Vector2.zero;
                if (kb[Key.W].isPressed || kb[Key.UpArrow].isPressed) k.y += 1f;
                if (kb[Key.S].isPressed || kb[Key.DownArrow].isPressed) k.y -= 1f;
                if (kb[Key.D].isPressed || kb[Key.RightArrow].isPressed) k.x += 1f;
                if (kb[Key.A].isPressed || kb[Key.LeftArrow].isPressed) k.x -= 1f;
                if (k.sqrMagnitude > 0f) v = k.normalized;
            }
            if (v.sqrMagnitude <= 0f) return Vector3.zero;

            Vector3 forward = Vector3.forward, right = Vector3.right;
            if (cameraTransform != null)
            {
                forward = cameraTransform.forward; forward.y = 0f;
                if (forward.sqrMagnitude < 1e-6f) forward = cameraTransform.up;
                forward.y = 0f;
                forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
                right = new Vector3(forward.z, 0f, -forward.x);
            }
            return forward * v.y + right * v.x;
        }

        private Vector3 StepTowardGoal(float maxStep)
        {
            Vector3 pos = transform.position;
            Vector3 toGoal = goal - pos; toGoal.y = 0f;
            float stopAt = Mathf.Max(ArrivalRadius, goalStandoff);
            if (toGoal.magnitude <= stopAt)
            {
                ClearGoal();
                return Vector3.zero;
            }
            while (route.Count > 0)
            {
                Vector3 next = route[0] - pos; next.y = 0f;
                bool last = route.Count == 1;
                float reach = last ? stopAt : ArrivalRadius * 0.5f;
                if (last)
                {
                    // The last leg ends the standoff short of the point.
                    float left = toGoal.magnitude - stopAt;
                    if (left <= 0.001f) { ClearGoal(); return Vector3.zero; }
                    return toGoal.normalized * Mathf.Min(maxStep, left);
                }
                if (next.magnitude <= reach) { route.RemoveAt(0); continue; }
                return next.normalized * Mathf.Min(maxStep, next.magnitude);
            }
            ClearGoal();
            return Vector3.zero;
        }

        private void TickPush(float dt)
        {
            Vector3 pos = transform.position;
            Vector3 next = Vector3.MoveTowards(pos, pushTarget, pushSpeed * dt);
            Place(next);
            SetAnimSpeed(pushAnimate ? 1f : 0f, dt);
            if ((next - pushTarget).sqrMagnitude < 0.01f || Time.time > pushUntil)
            {
                Place(pushTarget);
                pushActive = false;
            }
        }

        /// <summary>One horizontal step, bounded by the nav mesh when there is one.</summary>
        private void MoveBody(Vector3 flat)
        {
            Vector3 from = transform.position;
            Vector3 to = from + flat;
            if (nav != null && navCell >= 0)
            {
                Vector3 resolved = nav.ResolveMotion(from, navCell, to, out int cell);
                resolved = RanClubWarCurtain.Clip(nav, from, navCell, resolved, ref cell);
                navCell = cell;
                resolved.y = nav.HeightAt(navCell, resolved);
                transform.position = resolved;
                return;
            }
            if (body != null && body.enabled)
            {
                // Small downward pull keeps the capsule on the ground it walks over.
                body.Move(new Vector3(flat.x, -Mathf.Max(1f, height * 0.05f), flat.z));
                return;
            }
            transform.position = to;
        }

        private void Place(Vector3 pos)
        {
            if (nav != null)
            {
                int cell = nav.NearestCell(pos);
                if (cell >= 0)
                {
                    navCell = cell;
                    pos = nav.ClampToCell(cell, pos);
                    pos.y = nav.HeightAt(cell, pos);
                }
            }
            transform.position = pos;
        }

        private void SetAnimSpeed(float target, float dt)
        {
            if (Animator == null || Animator.runtimeAnimatorController == null) return;
            float cur = Animator.GetFloat("Speed");
            Animator.SetFloat("Speed", Mathf.MoveTowards(cur, target, dt * 7f));
        }
    }
}
