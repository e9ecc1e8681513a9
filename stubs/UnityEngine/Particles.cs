// Stand-in for the engine (UnityEngine): particle systems - the system with the modules the plug-ins
// set (each a view onto the system's own settings, as the engine's are), playing from Play until its
// duration and its particles' longest life have run out (or on when it loops), and the renderer it
// brings along. No particles are simulated or drawn. Written from the plug-ins' calls.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors = 3 }

    /// <summary>Draws its system's particles; set as billboards, stretched, or meshes.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Max => mode == ParticleSystemCurveMode.Curve && curve != null && curve.keys.Length > 0 ? curveMultiplier * curve.keys.Max(k => k.value) : constantMax;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // The settings, held by the system; the modules below read and write them.
        internal struct MainSettings
        {
            public float duration; public bool loop, startRotation3D; public int maxParticles;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startSize, startRotation, startRotationX, startRotationY, startRotationZ, gravityModifier;
            public MinMaxGradient startColor; public ParticleSystemSimulationSpace simulationSpace;
        }
        internal struct EmissionSettings { public bool enabled; public MinMaxCurve rateOverTime; public Burst[] bursts; }
        internal struct ShapeSettings { public bool enabled; public ParticleSystemShapeType shapeType; public float angle, radius, radiusThickness; public Vector3 scale; }
        internal struct OverLifetimeSettings
        {
            public bool enabled, separateAxes; public MinMaxCurve size, x, y, z, limit; public MinMaxGradient color;
            public float dampen; public ParticleSystemSimulationSpace space;
        }
        internal struct NoiseSettings { public bool enabled, damping; public MinMaxCurve strength, scrollSpeed; public float frequency; }

        internal MainSettings main_ = new MainSettings
        {
            duration = 5f, loop = true, maxParticles = 1000, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f, startDelay = 0f, startColor = Color.white,
        };
        internal EmissionSettings emission_ = new EmissionSettings { enabled = true, rateOverTime = 10f, bursts = new Burst[0] };
        internal ShapeSettings shape_ = new ShapeSettings { enabled = true, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, radiusThickness = 1f, scale = Vector3.one };
        internal OverLifetimeSettings size_ = new OverLifetimeSettings { size = 1f }, color_ = new OverLifetimeSettings { color = Color.white },
            limit_ = new OverLifetimeSettings { limit = 1f }, rotation_ = new OverLifetimeSettings { z = 0.7853982f }, force_;
        internal NoiseSettings noise_ = new NoiseSettings { strength = 1f, frequency = 0.5f, damping = true };

        private bool _playing;
        private float _startedAt;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        /// <summary>Playing from Play until, when it does not loop, its start delay, duration and longest particle life have passed.</summary>
        public bool isPlaying
        {
            get
            {
                if (_playing && !main_.loop && Time.time - _startedAt >= main_.startDelay.Max + main_.duration + main_.startLifetime.Max) _playing = false;
                return _playing && gameObject.activeInHierarchy;
            }
        }

        // Plays on being added, as a new system does.
        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Renderer.Companion<ParticleSystemRenderer>(go);
            if (go.activeInHierarchy) Begin();
        }

        private void Begin() { _playing = true; _startedAt = Time.time; }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.Begin();
            else Begin();
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored: with no particles there is nothing to clear. Unity's
        /// StopEmittingAndClear removes live particles at once, and StopEmitting lets them finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = false;
            else _playing = false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration
            {
                get => _ps.main_.duration;
                set { if (_ps.isPlaying) Debug.LogError("Setting the duration while system is still playing is not supported"); else _ps.main_.duration = value; }
            }
            public bool loop { get => _ps.main_.loop; set => _ps.main_.loop = value; }
            public MinMaxCurve startDelay { get => _ps.main_.startDelay; set => _ps.main_.startDelay = value; }
            public MinMaxCurve startLifetime { get => _ps.main_.startLifetime; set => _ps.main_.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.main_.startSpeed; set => _ps.main_.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps.main_.startSize; set => _ps.main_.startSize = value; }
            public bool startRotation3D { get => _ps.main_.startRotation3D; set => _ps.main_.startRotation3D = value; }
            public MinMaxCurve startRotation { get => _ps.main_.startRotation; set => _ps.main_.startRotation = value; }
            public MinMaxCurve startRotationX { get => _ps.main_.startRotationX; set => _ps.main_.startRotationX = value; }
            public MinMaxCurve startRotationY { get => _ps.main_.startRotationY; set => _ps.main_.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => _ps.main_.startRotationZ; set => _ps.main_.startRotationZ = value; }
            public MinMaxGradient startColor { get => _ps.main_.startColor; set => _ps.main_.startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps.main_.gravityModifier; set => _ps.main_.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.main_.simulationSpace; set => _ps.main_.simulationSpace = value; }
            public int maxParticles { get => _ps.main_.maxParticles; set => _ps.main_.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.emission_.enabled; set => _ps.emission_.enabled = value; }
            public MinMaxCurve rateOverTime { get => _ps.emission_.rateOverTime; set => _ps.emission_.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => _ps.emission_.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.shape_.enabled; set => _ps.shape_.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps.shape_.shapeType; set => _ps.shape_.shapeType = value; }
            public float angle { get => _ps.shape_.angle; set => _ps.shape_.angle = Mathf.Clamp(value, 0f, 90f); }
            public float radius { get => _ps.shape_.radius; set => _ps.shape_.radius = value; }
            public float radiusThickness { get => _ps.shape_.radiusThickness; set => _ps.shape_.radiusThickness = Mathf.Clamp01(value); }
            public Vector3 scale { get => _ps.shape_.scale; set => _ps.shape_.scale = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.size_.enabled; set => _ps.size_.enabled = value; }
            public MinMaxCurve size { get => _ps.size_.size; set => _ps.size_.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.color_.enabled; set => _ps.color_.enabled = value; }
            public MinMaxGradient color { get => _ps.color_.color; set => _ps.color_.color = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.limit_.enabled; set => _ps.limit_.enabled = value; }
            public MinMaxCurve limit { get => _ps.limit_.limit; set => _ps.limit_.limit = value; }
            public float dampen { get => _ps.limit_.dampen; set => _ps.limit_.dampen = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.rotation_.enabled; set => _ps.rotation_.enabled = value; }
            public bool separateAxes { get => _ps.rotation_.separateAxes; set => _ps.rotation_.separateAxes = value; }
            public MinMaxCurve x { get => _ps.rotation_.x; set => _ps.rotation_.x = value; }
            public MinMaxCurve y { get => _ps.rotation_.y; set => _ps.rotation_.y = value; }
            public MinMaxCurve z { get => _ps.rotation_.z; set => _ps.rotation_.z = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.force_.enabled; set => _ps.force_.enabled = value; }
            public ParticleSystemSimulationSpace space { get => _ps.force_.space; set => _ps.force_.space = value; }
            public MinMaxCurve x { get => _ps.force_.x; set => _ps.force_.x = value; }
            public MinMaxCurve y { get => _ps.force_.y; set => _ps.force_.y = value; }
            public MinMaxCurve z { get => _ps.force_.z; set => _ps.force_.z = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.noise_.enabled; set => _ps.noise_.enabled = value; }
            public MinMaxCurve strength { get => _ps.noise_.strength; set => _ps.noise_.strength = value; }
            public float frequency { get => _ps.noise_.frequency; set => _ps.noise_.frequency = value; }
            public MinMaxCurve scrollSpeed { get => _ps.noise_.scrollSpeed; set => _ps.noise_.scrollSpeed = value; }
            public bool damping { get => _ps.noise_.damping; set => _ps.noise_.damping = value; }
        }
    }
}
