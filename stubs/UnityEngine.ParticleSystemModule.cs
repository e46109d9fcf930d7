// Stand-in for Unity's UnityEngine.ParticleSystemModule, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }

    public partial class ParticleSystemRenderer : Renderer {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    // Nothing is simulated or drawn: the system keeps its module settings, its play state and a count
    // of the particles emitted since the last clear (capped at maxParticles).
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component {
        // All settings live in one object; a shallow clone (Instantiate) copies it on first use.
        internal sealed class State {
            public ParticleSystem owner;
            public bool playing;
            public int count;
            public float duration = 5f, gravityModifierMultiplier, rateOverTimeMultiplier = 10f, noiseFrequency = 0.5f, speedModifierMultiplier = 1f;
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public ParticleSystemSimulationSpace simulationSpace, velocitySpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemStopAction stopAction;
            public int maxParticles = 1000;
            public bool emission = true, shape = true, sizeOverLifetime, rotationOverLifetime, colorOverLifetime, noise, velocityOverLifetime,
                limitVelocityOverLifetime, subEmitters, collision, trails, lights, forceOverLifetime, inheritVelocity;
            public MinMaxCurve rateOverDistance;
            public Burst[] bursts = Array.Empty<Burst>();
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f;
            public Vector3 shapeRotation, shapePosition, shapeScale = Vector3.one;
            public MinMaxCurve size = 1f, rotationZ = new MinMaxCurve(MathF.PI / 4f), noiseStrength = 1f, noiseScroll, vx, vy, vz, limit = 1f, drag;
            public MinMaxGradient color = new MinMaxGradient(Color.white);
            public bool dragBySize = true, dragByVelocity = true;
            public State CopyFor(ParticleSystem p) { var s = (State)MemberwiseClone(); s.owner = p; return s; }
        }

        State state;
        internal State S => state == null ? (state = new State { owner = this }) : ReferenceEquals(state.owner, this) ? state : (state = state.CopyFor(this));

        /// <summary>
        /// Only Play and Stop change this flag, so it stays true until Stop is called; in Unity, a
        /// non-looping system stops playing by itself once its duration has passed and its
        /// particles have died.
        /// </summary>
        public bool isPlaying => S.playing;
        /// <summary>
        /// Particles never age in this stub, so the count drops only through Clear or through Stop
        /// with StopEmittingAndClear, not when startLifetime runs out as it does in Unity.
        /// </summary>
        public int particleCount => S.count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TrailModule trails => new TrailModule(this);
        public LightsModule lights => new LightsModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren && gameObject ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (var p in Family(withChildren)) p.S.playing = true; }
        /// <summary>
        /// The stop action is never applied in this stub, whereas Unity disables or destroys the
        /// GameObject, or calls OnParticleSystemStopped, once a stopped system has no particles
        /// left.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) {
            foreach (var p in Family(withChildren)) {
                p.S.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.S.count = 0;
            }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Family(withChildren)) p.S.count = 0; }
        public void Emit(int count) { if (count > 0) S.count = Math.Min(S.maxParticles, S.count + count); }
        /// <summary>
        /// The EmitParams are ignored, so a set position or any other override has no effect here,
        /// whereas Unity emits the particles with those overrides applied.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        public partial struct MinMaxCurve {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public float constant { get => constantMax; set { constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMax = value; mode = ParticleSystemGradientMode.Color; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Burst {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) : this() { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        public partial struct EmitParams {
            Vector3 _position;
            public Vector3 position { get => _position; set { _position = value; applyShapeToPosition = false; } }
            public bool applyShapeToPosition { get; set; }
        }

        public partial struct MainModule {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.S.duration; set => p.S.duration = value; }
            public bool loop { get => p.S.loop; set => p.S.loop = value; }
            public bool playOnAwake { get => p.S.playOnAwake; set => p.S.playOnAwake = value; }
            public MinMaxCurve startDelay { get => p.S.startDelay; set => p.S.startDelay = value; }
            public MinMaxCurve startLifetime { get => p.S.startLifetime; set => p.S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.S.startSpeed; set => p.S.startSpeed = value; }
            public MinMaxCurve startSize { get => p.S.startSize; set => p.S.startSize = value; }
            public bool startSize3D { get => p.S.startSize3D; set => p.S.startSize3D = value; }
            public MinMaxCurve startRotation { get => p.S.startRotation; set => p.S.startRotation = value; }
            public bool startRotation3D { get => p.S.startRotation3D; set => p.S.startRotation3D = value; }
            public MinMaxGradient startColor { get => p.S.startColor; set => p.S.startColor = value; }
            public MinMaxCurve gravityModifier { get => p.S.gravityModifier; set { p.S.gravityModifier = value; p.S.gravityModifierMultiplier = value.constantMax; } }
            public float gravityModifierMultiplier { get => p.S.gravityModifierMultiplier; set { p.S.gravityModifierMultiplier = value; var g = p.S.gravityModifier; g.constantMax = value; p.S.gravityModifier = g; } }
            public ParticleSystemSimulationSpace simulationSpace { get => p.S.simulationSpace; set => p.S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => p.S.scalingMode; set => p.S.scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => p.S.stopAction; set => p.S.stopAction = value; }
            public int maxParticles { get => p.S.maxParticles; set => p.S.maxParticles = Math.Max(0, value); }
        }

        public partial struct EmissionModule {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.emission; set => p.S.emission = value; }
            /// <summary>
            /// The setter keeps only constantMax, and the getter always rebuilds a Constant curve
            /// from the multiplier, so a curve or two-constant rate set here comes back as a single
            /// constant, whereas Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve rateOverTime { get => new MinMaxCurve(p.S.rateOverTimeMultiplier); set => p.S.rateOverTimeMultiplier = value.constantMax; }
            public float rateOverTimeMultiplier { get => p.S.rateOverTimeMultiplier; set => p.S.rateOverTimeMultiplier = value; }
            public MinMaxCurve rateOverDistance { get => p.S.rateOverDistance; set => p.S.rateOverDistance = value; }
            public int burstCount => p.S.bursts.Length;
            public void SetBursts(Burst[] bursts) => p.S.bursts = (Burst[])(bursts ?? Array.Empty<Burst>()).Clone();
            public int GetBursts(Burst[] bursts) {
                int n = Math.Min(bursts.Length, p.S.bursts.Length);
                Array.Copy(p.S.bursts, bursts, n);
                return n;
            }
        }

        public partial struct ShapeModule {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.shape; set => p.S.shape = value; }
            public ParticleSystemShapeType shapeType { get => p.S.shapeType; set => p.S.shapeType = value; }
            public float radius { get => p.S.radius; set => p.S.radius = value; }
            public float radiusThickness { get => p.S.radiusThickness; set => p.S.radiusThickness = value; }
            public float angle { get => p.S.angle; set => p.S.angle = value; }
            public float arc { get => p.S.arc; set => p.S.arc = value; }
            public Vector3 rotation { get => p.S.shapeRotation; set => p.S.shapeRotation = value; }
            public Vector3 position { get => p.S.shapePosition; set => p.S.shapePosition = value; }
            public Vector3 scale { get => p.S.shapeScale; set => p.S.shapeScale = value; }
        }

        public partial struct SizeOverLifetimeModule {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.sizeOverLifetime; set => p.S.sizeOverLifetime = value; }
            public MinMaxCurve size { get => p.S.size; set => p.S.size = value; }
        }

        public partial struct RotationOverLifetimeModule {
            readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.rotationOverLifetime; set => p.S.rotationOverLifetime = value; }
            public MinMaxCurve z { get => p.S.rotationZ; set => p.S.rotationZ = value; }
        }

        public partial struct ColorOverLifetimeModule {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.colorOverLifetime; set => p.S.colorOverLifetime = value; }
            public MinMaxGradient color { get => p.S.color; set => p.S.color = value; }
        }

        public partial struct NoiseModule {
            readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.noise; set => p.S.noise = value; }
            public MinMaxCurve strength { get => p.S.noiseStrength; set => p.S.noiseStrength = value; }
            public float frequency { get => p.S.noiseFrequency; set => p.S.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => p.S.noiseScroll; set => p.S.noiseScroll = value; }
        }

        public partial struct VelocityOverLifetimeModule {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.velocityOverLifetime; set => p.S.velocityOverLifetime = value; }
            public ParticleSystemSimulationSpace space { get => p.S.velocitySpace; set => p.S.velocitySpace = value; }
            public MinMaxCurve x { get => p.S.vx; set => p.S.vx = value; }
            public MinMaxCurve y { get => p.S.vy; set => p.S.vy = value; }
            public MinMaxCurve z { get => p.S.vz; set => p.S.vz = value; }
            public float speedModifierMultiplier { get => p.S.speedModifierMultiplier; set => p.S.speedModifierMultiplier = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule {
            readonly ParticleSystem p;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.limitVelocityOverLifetime; set => p.S.limitVelocityOverLifetime = value; }
            public MinMaxCurve limit { get => p.S.limit; set => p.S.limit = value; }
            public MinMaxCurve drag { get => p.S.drag; set => p.S.drag = value; }
            public bool multiplyDragByParticleSize { get => p.S.dragBySize; set => p.S.dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => p.S.dragByVelocity; set => p.S.dragByVelocity = value; }
        }

        public partial struct SubEmittersModule {
            readonly ParticleSystem p;
            internal SubEmittersModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.subEmitters; set => p.S.subEmitters = value; }
        }

        public partial struct CollisionModule {
            readonly ParticleSystem p;
            internal CollisionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.collision; set => p.S.collision = value; }
        }

        public partial struct TrailModule {
            readonly ParticleSystem p;
            internal TrailModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.trails; set => p.S.trails = value; }
        }

        public partial struct LightsModule {
            readonly ParticleSystem p;
            internal LightsModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.lights; set => p.S.lights = value; }
        }

        public partial struct ForceOverLifetimeModule {
            readonly ParticleSystem p;
            internal ForceOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.forceOverLifetime; set => p.S.forceOverLifetime = value; }
        }

        public partial struct InheritVelocityModule {
            readonly ParticleSystem p;
            internal InheritVelocityModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.S.inheritVelocity; set => p.S.inheritVelocity = value; }
        }
    }
}
