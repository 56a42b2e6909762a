// Stand-in for Unity's particle system: a holder of its modules' settings that counts emitted particles; nothing is simulated or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // Every module's settings live in the system itself, so a module struct copy writes through to it.
        [SerializeField] internal Bag settings = new Bag();
        readonly List<float> deaths = new List<float>();   // the time each live particle dies
        bool? playing, emitting;                            // unset: what playOnAwake says
        float lastStep = -1f, owed, playedAt;

        /// <summary>What every module struct holds: the owning system and the module's name.</summary>
        public struct Module
        {
            internal ParticleSystem ps; internal string mod;
            internal T G<T>(T def, [CallerMemberName] string n = null) => ps.settings.Get(mod + "." + n, def);
            internal void S<T>(T v, [CallerMemberName] string n = null) => ps.settings.Set(mod + "." + n, v);
        }
        Module M(string name) => new Module { ps = this, mod = name };

        public MainModule main => new MainModule { m = M("main") };
        public EmissionModule emission => new EmissionModule { m = M("emission") };
        public ShapeModule shape => new ShapeModule { m = M("shape") };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { m = M("sizeOverLifetime") };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { m = M("colorOverLifetime") };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { m = M("velocityOverLifetime") };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { m = M("limitVelocityOverLifetime") };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { m = M("rotationOverLifetime") };
        public NoiseModule noise => new NoiseModule { m = M("noise") };
        public CollisionModule collision => new CollisionModule { m = M("collision") };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { m = M("textureSheetAnimation") };

        public struct MainModule
        {
            internal Module m;
            public float duration { get => m.G(5f); set => m.S(value); }
            public bool loop { get => m.G(true); set => m.S(value); }
            public bool playOnAwake { get => m.G(true); set => m.S(value); }
            public MinMaxCurve startLifetime { get => m.G(new MinMaxCurve(5f)); set => m.S(value); }
            public MinMaxCurve startSpeed { get => m.G(new MinMaxCurve(5f)); set => m.S(value); }
            public MinMaxCurve startSize { get => m.G(new MinMaxCurve(1f)); set => m.S(value); }
            public MinMaxCurve startRotation { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public bool startRotation3D { get => m.G(false); set => m.S(value); }
            public MinMaxCurve startRotationX { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve startRotationY { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve startRotationZ { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxGradient startColor { get => m.G(new MinMaxGradient(Color.white)); set => m.S(value); }
            public MinMaxCurve gravityModifier { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public int maxParticles { get => m.G(1000); set => m.S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m.G(ParticleSystemSimulationSpace.Local); set => m.S(value); }
        }
        public struct EmissionModule
        {
            internal Module m;
            public bool enabled { get => m.G(true); set => m.S(value); }
            public MinMaxCurve rateOverTime { get => m.G(new MinMaxCurve(10f)); set => m.S(value); }
        }
        public struct ShapeModule
        {
            internal Module m;
            public bool enabled { get => m.G(true); set => m.S(value); }
            public ParticleSystemShapeType shapeType { get => m.G(ParticleSystemShapeType.Cone); set => m.S(value); }
            public float radius { get => m.G(1f); set => m.S(value); }
            public float radiusThickness { get => m.G(1f); set => m.S(value); }
            public Vector3 rotation { get => m.G(Vector3.zero); set => m.S(value); }
        }
        public struct SizeOverLifetimeModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public MinMaxCurve size { get => m.G(new MinMaxCurve(1f)); set => m.S(value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public MinMaxGradient color { get => m.G(new MinMaxGradient(Color.white)); set => m.S(value); }
        }
        public struct VelocityOverLifetimeModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public ParticleSystemSimulationSpace space { get => m.G(ParticleSystemSimulationSpace.Local); set => m.S(value); }
            public MinMaxCurve x { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve y { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve z { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public MinMaxCurve limit { get => m.G(new MinMaxCurve(1f)); set => m.S(value); }
            public float dampen { get => m.G(0f); set => m.S(value); }
        }
        public struct RotationOverLifetimeModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public bool separateAxes { get => m.G(false); set => m.S(value); }
            public MinMaxCurve x { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve y { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve z { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
        }
        public struct NoiseModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public MinMaxCurve strength { get => m.G(new MinMaxCurve(1f)); set => m.S(value); }
            public float frequency { get => m.G(0.5f); set => m.S(value); }
            public MinMaxCurve scrollSpeed { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public bool damping { get => m.G(true); set => m.S(value); }
        }
        public struct CollisionModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public ParticleSystemCollisionType type { get => m.G(ParticleSystemCollisionType.Planes); set => m.S(value); }
            public ParticleSystemCollisionMode mode { get => m.G(ParticleSystemCollisionMode.Collision3D); set => m.S(value); }
            public ParticleSystemCollisionQuality quality { get => m.G(ParticleSystemCollisionQuality.High); set => m.S(value); }
            public MinMaxCurve bounce { get => m.G(new MinMaxCurve(1f)); set => m.S(value); }
            public MinMaxCurve dampen { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public MinMaxCurve lifetimeLoss { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public LayerMask collidesWith { get => m.G((LayerMask)(-1)); set => m.S(value); }
        }
        public struct TextureSheetAnimationModule
        {
            internal Module m;
            public bool enabled { get => m.G(false); set => m.S(value); }
            public int numTilesX { get => m.G(1); set => m.S(value); }
            public int numTilesY { get => m.G(1); set => m.S(value); }
            public ParticleSystemAnimationType animation { get => m.G(ParticleSystemAnimationType.WholeSheet); set => m.S(value); }
            public MinMaxCurve frameOverTime { get => m.G(new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f))); set => m.S(value); }
            public MinMaxCurve startFrame { get => m.G(new MinMaxCurve(0f)); set => m.S(value); }
            public int cycleCount { get => m.G(1); set => m.S(value); }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
            /// <summary>The value at normalised time <paramref name="time"/>, <paramref name="lerp"/> choosing between min and max.</summary>
            public float Evaluate(float time, float lerp = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerp) * curveMultiplier;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        /// <summary>Per-particle overrides for Emit; a field left unset takes the main module's value.</summary>
        public struct EmitParams
        {
            float? life, size; Color32? col;
            public Vector3 position, velocity, rotation3D;
            public float rotation;
            public float startLifetime { get => life ?? 0f; set => life = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public Color32 startColor { get => col ?? new Color32(255, 255, 255, 255); set => col = value; }
            internal float? Life => life;
        }

        // -- Playback and particle counting --------------------------------
        public bool isPlaying { get { Step(); return (playing ?? main.playOnAwake) && gameObject.activeInHierarchy; } }
        public bool isEmitting => isPlaying && (emitting ?? true);

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren))
            {
                p.Step();
                if (p.playing != true) p.playedAt = Time.time;
                p.playing = p.emitting = true; p.lastStep = Time.time;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                p.Step();
                p.emitting = false;
                if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.deaths.Clear(); p.playing = false; }
            }
        }
        public void Emit(int count) => Emit(new EmitParams(), count);
        /// <summary>
        /// Only the lifetime override takes effect in this stub. Position, velocity, size, color
        /// and rotation are not kept anywhere, whereas Unity applies them to the particles it
        /// emits.
        /// </summary>
        public void Emit(EmitParams ep, int count)
        {
            Step();
            var mm = main;
            for (int i = 0; i < count && deaths.Count < mm.maxParticles; i++)
            {
                float life = ep.Life ?? mm.startLifetime.Evaluate(0f, Random.value);
                if (life > 0f) deaths.Add(Time.time + life);
            }
        }

        /// <summary>Brings the system up to the current time: emits at rateOverTime while emitting, retires dead particles,
        /// and ends a non-looping system after its duration once its particles are gone.</summary>
        void Step()
        {
            float now = Time.time;
            if (lastStep < 0f) lastStep = now;
            float dt = now - lastStep; lastStep = now;
            bool on = (playing ?? main.playOnAwake) && gameObject != null && gameObject.activeInHierarchy;
            var mm = main;
            if (on && !mm.loop && now - playedAt > mm.duration) emitting = false;
            if (on && (emitting ?? true) && dt > 0f && emission.enabled)
            {
                // The rate and the lifetimes are always read at curve time 0 here. In Unity, a
                // curve-based rateOverTime follows the system's normalised playback time instead.
                owed += emission.rateOverTime.Evaluate(0f, 0.5f) * dt;
                int n = (int)owed; owed -= n;
                for (int i = 0; i < n && deaths.Count < mm.maxParticles; i++) deaths.Add(lastStep - dt * Random.value + mm.startLifetime.Evaluate(0f, Random.value));
            }
            deaths.RemoveAll(d => d <= now);
            if (on && emitting == false && deaths.Count == 0) playing = false;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        [SerializeField] public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        [SerializeField] public Mesh mesh;
        [SerializeField] public float lengthScale = 2f, velocityScale, sortingFudge;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
}
