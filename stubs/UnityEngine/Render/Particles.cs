// Stand-in for the Unity engine (not the engine): particle systems holding their module settings and play state (no particle is simulated).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    /// <summary>Added with its ParticleSystem, as the engine does.</summary>
    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>
    /// The modules are handles onto the system, as in the engine: a module copy's setters write
    /// into the system. particleCount counts Emit calls since the last Clear (nothing ages).
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        Settings s = new Settings();
        /// <summary>
        /// A new system starts as playing even when playOnAwake is false; in Unity, playOnAwake
        /// decides whether the system starts on its own. Apart from maxParticles in Emit, no other
        /// setting in Settings changes any behaviour here.
        /// </summary>
        bool playing = true;
        bool paused;

        /// <summary>What the modules hold (a value, so Instantiate copies it).</summary>
        struct Settings
        {
            public Settings() { }
            public bool loop = true, playOnAwake = true, prewarm = false;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 boxThickness, shapePosition, shapeRotation, shapeScale = Vector3.one;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve vx = 0f, vy = 0f, vz = 0f;
            public bool colorEnabled;
            public MinMaxGradient color = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
        }

        public bool isPlaying => playing && !paused;
        public int particleCount { get; private set; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; paused = false; ForChildren(withChildren, p => p.Play(false)); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
            ForChildren(withChildren, p => p.Stop(false, stopBehavior));
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { particleCount = 0; ForChildren(withChildren, p => p.Clear(false)); }
        public void Emit(int count) => particleCount = Math.Min(s.maxParticles, particleCount + Math.Max(0, count));
        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// Here Simulate only pauses the system and passes the call to its children: no time
        /// advances and nothing is emitted, and t, restart and fixedTimeStep are otherwise ignored.
        /// Unity fast-forwards the simulation by t and then leaves the system paused.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { paused = true; ForChildren(withChildren, p => p.Simulate(t, false, restart, fixedTimeStep)); }

        void ForChildren(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) return;
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true))
                if (p != this) act(p);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.s.loop; set => ps.s.loop = value; }
            public bool playOnAwake { get => ps.s.playOnAwake; set => ps.s.playOnAwake = value; }
            public bool prewarm { get => ps.s.prewarm; set => ps.s.prewarm = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.s.simulationSpace; set => ps.s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.s.scalingMode; set => ps.s.scalingMode = value; }
            public MinMaxCurve startLifetime { get => ps.s.startLifetime; set => ps.s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.s.startSpeed; set => ps.s.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.s.startSize; set => ps.s.startSize = value; }
            public MinMaxCurve startRotation { get => ps.s.startRotation; set => ps.s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => ps.s.gravityModifier; set => ps.s.gravityModifier = value; }
            public MinMaxGradient startColor { get => ps.s.startColor; set => ps.s.startColor = value; }
            public int maxParticles { get => ps.s.maxParticles; set => ps.s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.emissionEnabled; set => ps.s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.s.rateOverTime; set => ps.s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.s.rateOverDistance; set => ps.s.rateOverDistance = value; }
            public float rateOverTimeMultiplier { get => ps.s.rateOverTime.constantMax; set => ps.s.rateOverTime = ps.s.rateOverTime.Scaled(value); }
            public float rateOverDistanceMultiplier { get => ps.s.rateOverDistance.constantMax; set => ps.s.rateOverDistance = ps.s.rateOverDistance.Scaled(value); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.shapeEnabled; set => ps.s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.s.shapeType; set => ps.s.shapeType = value; }
            public float radius { get => ps.s.radius; set => ps.s.radius = value; }
            public Vector3 boxThickness { get => ps.s.boxThickness; set => ps.s.boxThickness = value; }
            public Vector3 position { get => ps.s.shapePosition; set => ps.s.shapePosition = value; }
            public Vector3 rotation { get => ps.s.shapeRotation; set => ps.s.shapeRotation = value; }
            public Vector3 scale { get => ps.s.shapeScale; set => ps.s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.velocityEnabled; set => ps.s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.s.velocitySpace; set => ps.s.velocitySpace = value; }
            public MinMaxCurve x { get => ps.s.vx; set => ps.s.vx = value; }
            public MinMaxCurve y { get => ps.s.vy; set => ps.s.vy = value; }
            public MinMaxCurve z { get => ps.s.vz; set => ps.s.vz = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.colorEnabled; set => ps.s.colorEnabled = value; }
            public MinMaxGradient color { get => ps.s.color; set => ps.s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.sizeEnabled; set => ps.s.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.s.size; set => ps.s.size = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; constantMax = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }

            internal MinMaxCurve Scaled(float multiplier)
            {
                var c = this;
                if (mode == ParticleSystemCurveMode.TwoConstants && constantMax != 0f) c.constantMin = constantMin * multiplier / constantMax;
                else if (mode == ParticleSystemCurveMode.Constant) c.constantMin = multiplier;
                c.constantMax = multiplier;
                c.curveMultiplier = multiplier;
                return c;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }

            public Color color { get => colorMax; set { colorMin = colorMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
