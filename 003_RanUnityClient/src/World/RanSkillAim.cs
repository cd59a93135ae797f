using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Finger-drag aiming for a skill: touch a skill button, drag your finger off it to aim, then RELEASE
    /// to fire it.
    ///
    /// The radius is FIXED by the skill's level, so dragging mainly changes the DIRECTION of the fan / line /
    /// circle; the drag length only moves the landing spot between a quarter of that reach and all of it. On
    /// a fan a radar line sweeps across the wedge, which keeps the area readable.
    ///
    /// Releasing OUTSIDE the button fires where you aimed; releasing BACK ON it cancels. A release that never
    /// left the button counts as a plain press. So ONE touch: hold to aim, drag off to fire, let go on the
    /// button to cancel. </summary>
    public sealed class RanSkillAim : MonoBehaviour
    {
        public static RanSkillAim Instance { get; private set; }

        /// <summary>A skill is being held right now - to tell a long press that became an aim gesture apart
        /// from one that stayed on the button, when it lifts.</summary>
        public static bool Holding => Instance != null && Instance.skill != null;

        /// <summary>Aiming is armed right now - to tell an aim-RELEASE apart from a plain button press.</summary>
        public static bool Active => Instance != null && Instance.armed;

        public static bool Begin(RanSkillTable.Skill s, int lvl, Vector2 buttonScreenCentre, Action<Outcome> onEnd)
        {
            if (s == null || onEnd == null) return false;
            // Returning false means no session started and onEnd will never be called.
            if (!RanGameOptions.DragAim) return false;

            var shp = RanSkillAimShape.Of(s, lvl);
            if (!shp.Aimable) return false;

            // The caster is looked up by the Player tag on every Begin, not cached between
            // gestures.
            var playerGo = GameObject.FindGameObjectWithTag("Player");
            if (playerGo == null || Camera.main == null) return false;

            if (Instance == null)
            {
                var go = new GameObject("RanSkillAim");
                // AddComponent runs Awake at once, so Build has made the lines and Instance is
                // already set before BeginInternal calls Show.
                Instance = go.AddComponent<RanSkillAim>();
            }
            return Instance.BeginInternal(s, shp, buttonScreenCentre, playerGo.transform, onEnd);
        }

        /// <summary>Finger drag. Only THE ONE AIM FINGER steers - the first finger reported after Begin; any
        /// other touch is ignored, so a joystick press beside it can't steer the aim.</summary>
        public static void Move(int finger, Vector2 screen)
        {
            if (Instance != null) Instance.Track(finger, screen, released: false);
        }

        public static void Release(int finger, Vector2 screen)
        {
            if (Instance != null) Instance.Track(finger, screen, released: true);
        }

        /// <summary>The skill finished some other way (timer, new skill, left the world) - drop the gesture
        /// without firing.</summary>
        public static void Abort()
        {
            if (Instance != null) Instance.Stop();
        }

        // -- session --------------------------------------------------------

        private int pointerId = int.MinValue; // the finger that owns this gesture
        private RanSkillTable.Skill skill;
        private RanSkillAimShape.Shape shape;   // WHAT this skill sweeps - see RanSkillAimShape
        private Vector2 buttonCentre;
        /// <summary>Last drag UPDATE (unscaled). A finger that lifts without a final update (the screen was
        /// interrupted) stops updating, so a stale session self-cancels rather than holding input for ever.</summary>
        private float lastFeed;
        private bool inside = true;
        private Action<Outcome> done;
        private Transform caster;
        private Vector3 aimDir = Vector3.forward;

        // -- arming ----------------------------------------------------------

        /// <summary>Aiming arms the moment the finger leaves the button's dead zone. Until then a release is
        /// a plain press.</summary>
        private bool armed;

        /// <summary>The drawn overlay waits for a deliberate beat too - so a tap shows none.</summary>
        private bool preview;
        private float beganAt;
        private const float PreviewDelay = 0.12f;

        /// <summary>Where it lands, following the drag.</summary>
        private Vector3 aimPoint;

        /// <summary>The dead zone and the full-extent radius are physical distances, so they hold their FEEL
        /// across small and large screens. Android's dpi is sometimes unreported - then fall back to 96
        /// rather than collapsing the zone to nothing.</summary>
        private static float Dpi => Screen.dpi > 1f ? Screen.dpi : 96f;
        /// <summary>
        /// Example at 400 dpi: dead zone max(22, 64) = 64 px, full range 64 + max(70, 220) = 284
        /// px. At the 96 dpi fallback: max(22, 15.4) = 22 px and 22 + max(70, 52.8) = 92 px.
        /// </summary>
        public static float DeadZonePixels => Mathf.Max(MinDeadZonePixels, Dpi * DeadZoneInches);
        public static float FullRangePixels => DeadZonePixels + Mathf.Max(MinFullRangePixels, Dpi * FullRangeInches);
        public const float DeadZoneInches = 0.16f;
        public const float FullRangeInches = 0.55f;
        public const float MinDeadZonePixels = 22f;
        public const float MinFullRangePixels = 70f;

        public readonly struct Outcome
        {
            public readonly bool Cancelled;
            public readonly bool Aimed;          // armed: the player DIRECTED the blast
            public readonly bool HasPoint;       // a ground blast has somewhere to land
            public readonly Vector3 Point;       // where a ground blast lands
            public Outcome(bool cancelled, bool aimed, bool hasPoint, Vector3 point)
            {
                Cancelled = cancelled; Aimed = aimed; HasPoint = hasPoint; Point = point;
            }
        }

        private bool BeginInternal(RanSkillTable.Skill s, RanSkillAimShape.Shape shp, Vector2 centre, Transform who,
                                   Action<Outcome> onEnd)
        {
            // Stop clears `done` before anything could invoke it, so a gesture replaced by a new
            // Begin ends without its callback ever firing.
            if (skill != null) Stop();
            skill = s;
            shape = shp;
            buttonCentre = centre;
            pointerId = int.MinValue;
            lastFeed = Time.unscaledTime;
            done = onEnd;
            caster = who;
            armed = false;
            inside = true;
            preview = false;
            beganAt = Time.unscaledTime;
            aimDir = Flat(who.forward);
            // Before any drag, the landing spot sits at a quarter of the reach straight ahead of
            // the caster. A held preview is drawn around this spot.
            aimPoint = RanLandAim.DropToGround(who.position + aimDir * (shape.Reach * MinReachFraction), who.position.y);
            Show(false); // no overlay until the gesture is real
            return true;
        }

        /// <summary>Keeps a small aim gesture inside the selected radius. Without this floor, the first pixels
        /// outside the dead zone would point the fan at the character's feet and hide the selected effect.</summary>
        private const float MinReachFraction = 0.25f;

        /// <summary>World speed while aiming, when <see cref="RanGameOptions.AimSlowMotion"/> is on.</summary>
        private const float SlowMotionScale = 0.45f;
        private float savedTimeScale = 1f;
        private bool slowed;

        private void Awake()
        {
            // Only one instance lives: a second one destroys its own GameObject before building
            // anything.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            Build();
            Show(false);
        }

        private void OnDestroy()
        {
            // Restores the time scale if the component is destroyed mid-gesture, so the world is
            // not left slowed.
            RestoreTime();
            if (Instance == this) Instance = null;
        }

        private void Track(int finger, Vector2 screen, bool released)
        {
            if (skill == null) return;
            // int.MinValue marks "unclaimed". Begin and Stop reset it, so the first finger
            // reported after each Begin claims the gesture.
            if (pointerId == int.MinValue) pointerId = finger;
            else if (finger != pointerId) return;

            // A lost caster ends the session without invoking the callback.
            if (caster == null) { Stop(); return; }
            lastFeed = Time.unscaledTime;

            var drag = screen - buttonCentre;
            float dead = DeadZonePixels;
            // This is evaluated on release too: the lift position alone decides between fire and
            // cancel.
            inside = drag.magnitude <= dead;

            if (!released)
            {
                if (!inside)
                {
                    if (!armed) Arm();
                    Show(true);
                    Aim(drag, dead);
                    Redraw();
                }
                else if (armed)
                {
                    // back over the button: still aiming, nothing fires. Vanishing is enough feedback.
                    Show(false);
                }
                return;
            }

            // When the finger never left the dead zone, `armed` is false, so both flags are false
            // and the outcome reads as a plain press.
            bool cancelled = armed && inside;                        // lifted back on the button -> cancel
            bool aimed = armed && !inside;                           // lifted off it -> THIS was the blast
            Vector3 point = aimPoint;

            // The target is picked the moment the finger lifts, not while you aim - so there is no lock to
            // follow while dragging.
            if (aimed && !shape.AimsAtGround) SelectAimedTarget();

            // A ground-aimed skill only gets a spot once it was actually PUSHED out; one released back on the
            // button cancels the cast. Spec-to-land-point skills and ground traps get the spot as well.
            bool haveSpot = aimed && (shape.AimsAtGround
                                      || skill.ImpactTarget == 3           // spec to land point
                                      || RanSkillTable.IsGroundTrap(skill));

            // The handler is cached because Stop clears `done`. Stop runs first so time scale is
            // restored and the session is empty before the callback, which lets the callback start
            // a new Begin without the old state wiping it.
            var handler = done;
            Stop();
            handler?.Invoke(new Outcome(cancelled, aimed: aimed, hasPoint: haveSpot, point: point));
        }

        private void Update()
        {
            if (skill == null) return;
            if (caster == null) { Stop(); return; }

            // Uses unscaled time, so slow motion (0.45) does not stretch the 0.75 s limit. Stop
            // here never invokes the callback.
            if (Time.unscaledTime - lastFeed > StaleSeconds)
            {
                Debug.Log("[skills] aim gesture dropped (no pointer update) - cancelled.");
                Stop();
                return;
            }

            // Once armed, the drag itself redraws the overlay.
            if (armed) return;

            // A tap shows nothing: the overlay appears only on a held press, or the moment the drag leaves
            // the button. So pressing a skill without aiming gives no silhouette at all.
            if (!preview && Time.unscaledTime - beganAt >= PreviewDelay)
            {
                preview = true;
                Show(true);
            }
            if (preview) Redraw();
        }

        /// <summary>How long a gesture may go without a pointer update before it cancels itself.</summary>
        private const float StaleSeconds = 0.75f;

        private void Arm()
        {
            armed = true;
            Show(true);
            // Slow the world while aiming; full speed returns when the gesture ends.
            if (RanGameOptions.AimSlowMotion && !slowed)
            {
                savedTimeScale = Time.timeScale;
                Time.timeScale = SlowMotionScale;
                slowed = true;
            }
        }

        private void Stop()
        {
            RestoreTime();
            skill = null;
            done = null;
            caster = null;
            pointerId = int.MinValue;
            armed = false;
            inside = true;
            preview = false;
            Show(false);
        }

        private void RestoreTime()
        {
            if (!slowed) return;
            slowed = false;
            Time.timeScale = savedTimeScale;
        }

        // -- aiming ---------------------------------------------------------

        /// <summary>The drag gives the DIRECTION; its length moves the landing spot between the minimum
        /// fraction of the reach and the full reach. The reach itself is fixed at the skill's level.</summary>
        private void Aim(Vector2 drag, float dead)
        {
            var cam = Camera.main;
            if (cam == null) return;

            // Screen drag -> world direction. Evaluated every frame, so the fan orbits with the camera.
            var right = Flat(cam.transform.right);
            var fwd = Flat(cam.transform.forward);
            if (right.sqrMagnitude < 0.0001f || fwd.sqrMagnitude < 0.0001f) return;

            // Screen up (+y) maps to the camera's flattened forward and screen right to its
            // flattened right, so the aim follows the camera's heading.
            var norm = drag.normalized;
            var world = right * norm.x + fwd * norm.y;
            if (world.sqrMagnitude < 0.0001f) return;
            aimDir = world.normalized;

            // Example with reach 100, dead zone 64 px and full range 284 px: travel is 220 px. A
            // drag of 174 px gives t 0.5 and a landing distance of 25 + 0.5 * 75 = 62.5. The floor
            // of 1 avoids dividing by zero.
            float travel = Mathf.Max(1f, FullRangePixels - dead);
            float t = Mathf.Clamp01((drag.magnitude - dead) / travel);
            float aimedReach = Mathf.Lerp(shape.Reach * MinReachFraction, shape.Reach, t);
            var target = caster.position + aimDir * aimedReach;
            aimPoint = RanLandAim.DropToGround(target, caster.position.y);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>Among whatever the skill covers, pick the one nearest the spot you released at - a wide
        /// fan spans several targets, and the nearest to the caster is usually not the one they meant.</summary>
        private void SelectAimedTarget()
        {
            var combat = CombatController.Instance;
            if (combat == null) return;

            // The corridor fallback is skipped for Ground and SelfCircle: a ground spot or a ring
            // around the caster has no aim line to extend.
            if (!FindAimedTarget(out int best, out bool bestIsPlayer, out Vector3 bestPos)
                && shape.Kind != RanSkillAimShape.Kind.Ground
                && shape.Kind != RanSkillAimShape.Kind.SelfCircle)
            {
                // Nothing under the shape itself - but something right ON the aim line just beyond it is
                // still what the player meant.
                FindNearAimLine(out best, out bestIsPlayer);
            }
            // Zero is the "no target" id: both finders start from it and report success only when
            // it changed.
            if (best == 0) { combat.DropDeadTarget(); return; }
            if (bestIsPlayer) combat.SelectPlayerTarget(best);
            else combat.SelectTarget(best);
        }

        /// <summary>Grace added to the reach / length when searching along the aim line.</summary>
        private const float NearLineMargin = 40f;

        /// <summary>Allowed sideways miss from the aim line.</summary>
        private const float NearLineHalfWidth = 60f;

        /// <summary>Scores a candidate on the aim line, just past the shape. It must lie ahead of the caster,
        /// no further than <paramref name="maxAlong"/>, and within <see cref="NearLineHalfWidth"/> of the
        /// line; lower scores are better.</summary>
        private bool ScoreNearLine(Vector3 from, Vector3 at, float maxAlong, out float score)
        {
            score = float.MaxValue;

            var off = at - from;
            off.y = 0f;
            float along = Vector3.Dot(off, aimDir);
            if (along < 0f || along > maxAlong) return false;

            float miss = (off - aimDir * along).magnitude;
            if (miss > NearLineHalfWidth) return false;

            // The sideways miss weighs fully, the distance down the line only a tenth, so of the candidates
            // sitting on the line the nearest one wins.
            score = miss * miss + along * along * 0.1f;
            return true;
        }

        private readonly List<(int, Vector3)> aimFound = new List<(int, Vector3)>();

        /// <summary>FindAimedTarget, widened to a corridor along the aim line: the best living, attackable
        /// player or monster on the intended line.</summary>
        private bool FindNearAimLine(out int bestId, out bool bestIsPlayer)
        {
            bestId = 0;
            bestIsPlayer = false;
            if (caster == null) return false;

            Vector3 from = caster.position;
            float maxAlong = Mathf.Max(shape.Reach, shape.Length) + NearLineMargin;

            float bestScore = float.MaxValue;
            var players = RemotePlayerManager.Instance;
            if (players != null)
            {
                foreach (var kv in players.All)
                {
                    if (kv.Value == null || !kv.Value.gameObject.activeInHierarchy || !kv.Value.Dressed) continue;
                    var hp = RanPvpClient.RemoteHpOf(kv.Key);
                    if (hp.HasValue && hp.Value.now <= 0) continue;
                    if (kv.Value.IsDown || !RanPvpClient.CanAttack(kv.Value)) continue;
                    if (!ScoreNearLine(from, kv.Value.transform.position, maxAlong, out float scored)) continue;
                    // Strict comparison: on equal scores the earlier candidate stays. Players are
                    // scanned before monsters, so a player wins a tie.
                    if (scored >= bestScore) continue;
                    bestScore = scored; bestId = kv.Key; bestIsPlayer = true;
                }
            }

            var world = WorldNet.Instance;
            if (world != null)
            {
                // The shared list avoids a new allocation on every release. It must be cleared
                // because CollectMobsInRadius is given it to fill.
                aimFound.Clear();
                world.CollectMobsInRadius(from, maxAlong, aimFound);
                foreach (var (id, pos) in aimFound)
                {
                    if (!ScoreNearLine(from, pos, maxAlong, out float scored)) continue;
                    if (scored >= bestScore) continue;
                    bestScore = scored; bestId = id; bestIsPlayer = false;
                }
            }
            return bestId != 0;
        }

        /// <summary>Who the skill actually lands on: of the living, attackable players and monsters inside
        /// the aimed shape, the one nearest the released spot.</summary>
        private bool FindAimedTarget(out int bestId, out bool bestIsPlayer, out Vector3 bestPos)
        {
            bestId = 0;
            bestIsPlayer = false;
            bestPos = default;
            if (caster == null) return false;

            Vector3 from = caster.position;
            // The +4 matches the tolerance the Line and SelfCircle tests add, so a candidate just
            // inside that tolerance is still collected.
            float maxRange = Mathf.Max(shape.Reach, shape.Length) + 4f;

            // Closest to the AIM POINT - the spot under where the player lifted, not the caster: of two
            // monsters inside the fan, the one the player lined up on wins, even when the other is nearer.
            float bestScore = float.MaxValue;

            var players = RemotePlayerManager.Instance;
            if (players != null)
            {
                foreach (var kv in players.All)
                {
                    if (kv.Value == null || !kv.Value.gameObject.activeInHierarchy || !kv.Value.Dressed) continue;
                    var hp = RanPvpClient.RemoteHpOf(kv.Key);
                    if (hp.HasValue && hp.Value.now <= 0) continue;
                    if (kv.Value.IsDown || !RanPvpClient.CanAttack(kv.Value)) continue;
                    Consider(from, kv.Value.transform.position, kv.Key, true, ref bestId, ref bestIsPlayer, ref bestScore, ref bestPos);
                }
            }

            var world = WorldNet.Instance;
            if (world != null)
            {
                aimFound.Clear();
                world.CollectMobsInRadius(from, maxRange, aimFound);
                foreach (var (id, pos) in aimFound)
                    Consider(from, pos, id, false, ref bestId, ref bestIsPlayer, ref bestScore, ref bestPos);
            }
            return bestId != 0;
        }

        private void Consider(Vector3 from, Vector3 at, int id, bool isPlayer,
                              ref int bestId, ref bool bestIsPlayer, ref float bestScore, ref Vector3 bestPos)
        {
            var off = at - from;
            off.y = 0f;
            float dist = off.magnitude;

            switch (shape.Kind)
            {
                case RanSkillAimShape.Kind.Fan:
                    // A half angle of (nearly) 180 is a full circle.
                    float cos = shape.HalfAngle >= 179.5f ? -1f : Mathf.Cos(shape.HalfAngle * Mathf.Deg2Rad);
                    if (!RanSkillTargeting.InFan(from, aimDir, shape.Length, cos, at, out _)) return;
                    break;
                case RanSkillAimShape.Kind.Line:
                    float along = Vector3.Dot(off, aimDir);
                    if (along < 0f || along > shape.Length + 4f) return;
                    if ((off - aimDir * along).magnitude > shape.Radius + 4f) return;
                    break;
                case RanSkillAimShape.Kind.SelfCircle:
                    // The ring lands AT the caster: anything in it is hit, whatever its bearing.
                    if (dist > shape.Radius + 4f) return;
                    break;
                default:
                    // Arrow / target circle / ground: anything within reach.
                    if (dist > shape.Reach) return;
                    break;
            }

            var toAim = at - aimPoint;
            toAim.y = 0f;
            // Squared distance orders candidates the same as distance, without a square root.
            // Players go first, so they keep ties.
            float score = toAim.sqrMagnitude;
            if (score >= bestScore) return;
            bestScore = score;
            bestId = id;
            bestIsPlayer = isPlayer;
            bestPos = at;
        }

        // -- drawing --------------------------------------------------------
        private static readonly Color AimColour = new Color(1f, 0.78f, 0.36f, 0.92f);
        private static readonly Color ReachColour = new Color(0.62f, 0.8f, 1f, 0.26f);
        /// <summary>Faint white: the radar is a picture, not a target marker.</summary>
        private static readonly Color RadarColour = new Color(1f, 0.95f, 0.85f, 0.55f);

        private const int Segments = 72;
        private LineRenderer body, shaft, radar, reach;
        private RanLightCurtain bodyCurtain;
        private RanLightCurtain reachCurtain;
        private static readonly Color BodyCurtainColour  = new Color(1f, 0.78f, 0.36f, 0.65f);
        private static readonly Color ReachCurtainColour = new Color(0.55f, 0.80f, 1f, 0.45f);

        /// <summary>The body sweeps the fan's OUTLINE only, never its spokes - a filled sector would hide
        /// the very enemy you want to aim at.</summary>
        private void Build()
        {
            body   = MakeLine("body",   AimColour,   Segments, loop: true);
            shaft  = MakeLine("shaft",  AimColour,   7,        loop: false);      // arrow
            radar  = MakeLine("radar",  RadarColour, 2,        loop: false);      // single radius, fan only
            // ONE full circle in pale blue: it IS the skill's reach, so it must read as "your attack edge".
            reach  = MakeLine("reach",  ReachColour, Segments, loop: true);

            bodyCurtain  = new RanLightCurtain(transform, "bodyCurtain",  BodyCurtainColour,  height: 6f);
            reachCurtain = new RanLightCurtain(transform, "reachCurtain", ReachCurtainColour, height: 5f);
        }

        private LineRenderer MakeLine(string name, Color colour, int points, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Flat on the floor: points are written in world space, and the ribbon faces along the rotated
            // Z axis, so it lies in the XZ plane.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            RanGlowLine.Apply(lr, colour);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.TransformZ;                 // lie flat on the quad plane
            return lr;
        }

        private void Show(bool on)
        {
            if (body  != null) body.enabled  = on;
            if (shaft != null) shaft.enabled = on;
            // The radar is only ever shown for a fan. Before any Begin, the shape's default Kind
            // is None, so it stays hidden.
            if (radar != null) radar.enabled = on && shape.Kind == RanSkillAimShape.Kind.Fan;
            if (reach != null) reach.enabled = on;
            bodyCurtain?.SetVisible(on);
            reachCurtain?.SetVisible(on);
        }

        private const float WidthPerDistance = 0.0055f;
        private const float MinWidth = 1.1f;

        /// <summary>Redrawn round the PLAYER every time: the fan follows the aim.</summary>
        private void Redraw()
        {
            var cam = Camera.main;
            var from = caster.position;

            // Line width grows with the camera's distance to the aim point, so the overlay reads the same at any zoom.
            float distance = cam != null ? Vector3.Distance(cam.transform.position, aimPoint) : 500f;
            // Every line is drawn thick so the aim overlay is readable at a glance.
            float width = Mathf.Max(MinWidth, distance * WidthPerDistance) * 3f;
            // This stays in 0.7 to 1.0 and cycles in about 1.05 s. Unscaled time keeps the pulse
            // steady under slow motion.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);

            Circle(reach, from, shape.Reach, width);   // the skill's own extent is always a circle

            // The finally block keeps both curtains synced to the lines even if drawing the shape
            // throws partway.
            try { DrawShape(from, width, pulse); }
            finally
            {
                bodyCurtain?.Sync(body);
                reachCurtain?.Sync(reach);
                bodyCurtain?.Tick(Time.unscaledTime);
                reachCurtain?.Tick(Time.unscaledTime);
            }
        }

        private void DrawShape(Vector3 from, float width, float pulse)
        {
            switch (shape.Kind)
            {
                case RanSkillAimShape.Kind.Fan:
                    Fan(from, shape.Length, shape.HalfAngle, width * 1.6f);
                    RadarSweep(from, shape.Length, shape.HalfAngle, width * 1.3f);
                    Arrow(from, from + aimDir * shape.Length, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.Line:
                    Corridor(from, shape.Length, shape.Radius, width * 1.6f);
                    Arrow(from, from + aimDir * shape.Length, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.SelfCircle:
                    // Pulses with the radius: the ring the skill actually reads.
                    Circle(body, from, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.TargetCircle:
                    Circle(body, aimPoint, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    Arrow(from, aimPoint, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.Ground:
                    Circle(body, aimPoint, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    Arrow(from, aimPoint, width * 1.6f);
                    break;

                default:
                    Circle(body, aimPoint, 12f * pulse, width * 1.6f);
                    Arrow(from, aimPoint, width * 1.6f);
                    break;
            }
        }

        private void Circle(LineRenderer line, Vector3 centre, float r, float width)
        {
            if (line == null) return;
            line.loop = true;
            line.widthMultiplier = width;
            if (line.positionCount != Segments) line.positionCount = Segments;
            for (int i = 0; i < Segments; i++)
            {
                // 72 segments put a vertex every 5 degrees.
                float a = i * Mathf.PI * 2f / Segments;
                line.SetPosition(i, Lift(centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)));
            }
        }

        private void Fan(Vector3 apex, float radius, float halfAngle, float width)
        {
            if (body == null) return;
            bool full = halfAngle >= 179.5f;
            body.loop = true;
            body.widthMultiplier = width;
            // A wedge needs 25 points: the apex plus 24 on the arc. A full circle drops the apex
            // so the loop closes on the rim.
            body.positionCount = full ? 24 : 25;

            float start = -halfAngle;
            // Spreading over 23 gaps puts the first and last arc points exactly on the two edges.
            // For example, a 45 half angle gives steps of about 3.9 degrees.
            float step = halfAngle * 2f / (24 - 1);
            // Apex first: the ribbon comes back down the far edge, so the wedge reads closed.
            if (!full) body.SetPosition(0, Lift(apex));
            int o = full ? 0 : 1;
            for (int i = 0; i < 24; i++)
            {
                // A full circle instead spaces its 24 points every 15 degrees.
                var dir = Quaternion.AngleAxis(full ? i * 360f / 24f : start + step * i, Vector3.up) * aimDir;
                body.SetPosition(o + i, Lift(apex + dir * radius));
            }
        }

        /// <summary>An angular RADAR sweep across the fan: a single radius that swings side to side across
        /// the WHOLE wedge, showing every direction the skill covers. Corridors and circles need none: their
        /// silhouette IS the area.</summary>
        private void RadarSweep(Vector3 apex, float radius, float halfAngle, float width)
        {
            if (radar == null) return;
            radar.loop = false;
            radar.widthMultiplier = width;

            radar.positionCount = 2;
            // PingPong covers 0 to 1 in 0.625 s and back, so one full sweep takes 1.25 s of
            // unscaled time.
            float sweep = Mathf.PingPong(Time.unscaledTime * 1.6f, 1f) * 2f - 1f;   // [-1, 1]
            var dir = Quaternion.AngleAxis(halfAngle * sweep, Vector3.up) * aimDir;
            radar.SetPosition(0, Lift(apex));
            radar.SetPosition(1, Lift(apex + dir * radius));
        }

        private void Corridor(Vector3 from, float length, float halfWidth, float width)
        {
            if (body == null) return;
            // Cross(up, aimDir) is the horizontal perpendicular to the aim, so the corridor's four
            // corners lie on the floor. The loop closes the far and near ends.
            var side = Vector3.Cross(Vector3.up, aimDir).normalized * halfWidth;
            var far = from + aimDir * length;

            body.loop = true;
            body.widthMultiplier = width;
            body.positionCount = 4;
            body.SetPosition(0, Lift(from + side));
            body.SetPosition(1, Lift(far + side));
            body.SetPosition(2, Lift(far - side));
            body.SetPosition(3, Lift(from - side));
        }

        /// <summary>An ARROW marking where the skill lands: a SHAFT from the caster and an ARROWHEAD with two
        /// barbs spreading back from the tip. The head grows with the distance but never drops below 8 units,
        /// so it always reads as a pointed tip.</summary>
        private void Arrow(Vector3 from, Vector3 to, float width)
        {
            if (shaft == null) return;
            var to2 = to - from; to2.y = 0f;
            // When the target is on top of the caster, the arrow falls back to the aim direction
            // so the head still has a bearing.
            if (to2.sqrMagnitude < 0.01f) to2 = aimDir;
            var d = to2.normalized;
            var side = Vector3.Cross(Vector3.up, d).normalized;

            // Example: a 100-unit arrow gets a 16-unit head, and each barb spreads 16 * 0.55 = 8.8
            // sideways.
            float head = Mathf.Max(8f, to2.magnitude * DeadZoneInches);
            var baseCentre = to - d * head;        // where the head's barbs meet

            // 5 points in one strip: shaft up to the head's base, out to the right barb, up to the tip at
            // the cast point, and back down to the left barb.
            shaft.loop = false;
            shaft.widthMultiplier = width;
            shaft.positionCount = 5;
            shaft.SetPosition(0, Lift(from));
            shaft.SetPosition(1, Lift(baseCentre));                  // shaft base
            shaft.SetPosition(2, Lift(baseCentre + side * head * FullRangeInches));  // right barb
            shaft.SetPosition(3, Lift(to));                          // APEX / tip
            shaft.SetPosition(4, Lift(baseCentre - side * head * FullRangeInches));  // left barb
        }

        /// <summary>A glyph drawn exactly ON the ground flickers against the floor mesh, so it is lifted
        /// slightly above it.</summary>
        private static Vector3 Lift(Vector3 p) => new Vector3(p.x, p.y + 2f, p.z);
    }
}
