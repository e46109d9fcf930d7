/*
 * Animates a pair of welding arms on a drone station while it repairs a drone. For(station)
 * returns the single instance cached on the station, and Tick is meant to run each frame with
 * whether a repair is under way. The first Tick that gets through EnsureReady builds the rails,
 * carriages, jointed arms, torch lights, spark emitters and looping buzz; if building throws, it
 * retries at most every five seconds. After that, Tick eases one deploy factor shared by both
 * arms, unfolds the shoulders and then the elbows, sways the carriages along their rails and dips
 * the torches. Torch turns the arc, light, sound and sparks on only while the arms are fully
 * raised during a repair, and the buzz clip is synthesised once and shared by all instances.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace UtilityDrone {
internal sealed class StationWelders {
    /// <summary>
    /// Distances are in the holder's local space and angles are in degrees. ShoulderOut sets how
    /// far each carriage sits to either side of the dock's X.
    /// </summary>
    internal const float ShoulderOut = 0.545f;
    internal const float TipOut = 0.43f;
    internal const float TipLift = 0.1f;
    /// <summary>
    /// Matches the elbow pose at full extension: 100 degrees from the arm's upright +Y leaves the
    /// forearm 10 degrees below horizontal.
    /// </summary>
    internal const float ForearmDrop = 10f;
    internal const float SparkSpeedLow = 0.9f;
    internal const float SparkSpeedHigh = 2.2f;
    internal const float SparkLifeLow = 0.1f;
    internal const float SparkLifeHigh = 0.24f;
    internal const float SparkGravity = 0.8f;
    internal const float SparkGapLow = 0.025f;
    internal const float SparkGapHigh = 0.07f;
    /// <summary>
    /// Random.Range with ints excludes its upper bound, so a burst has 6 to 12 sparks.
    /// </summary>
    internal const int SparkBurstLow = 6;
    internal const int SparkBurstHigh = 13;
    internal const float SparkFan = 25f;
    internal const float SparkLift = 0.2f;
    internal const float SparkWidthLow = 0.0035f;
    internal const float SparkWidthHigh = 0.006f;
    internal const float SparkStretch = 0.045f;
    internal const float RaiseSeconds = 1.4f;
    /// <summary>
    /// With the 0.07-long carriage block, the farthest the carriage block reaches is 0.2 + 0.035 =
    /// 0.235 from the dock's Z, which stays inside the rail's half-span of 0.26.
    /// </summary>
    internal const float SweepHalf = 0.2f;     // forward and back along the hull axis
    internal const float SweepSeconds = 3.2f;
    internal const float FoldDegrees = 90f;
    internal const float BobDegrees = 28f;
    internal const float BobSeconds = 1.3f;
    /// <summary>
    /// Measured in degrees per second. The fastest the dip target moves is 28 * 2π / 1.3 ≈ 135
    /// degrees per second, so Tilt can keep up with it but cannot jump.
    /// </summary>
    internal const float BobTurnSpeed = 140f;  // easing so the reversal has no snap
    private const float Forearm = 0.11500001f; // model-space elbow hinge down to the hand
    private readonly DroneStationMarker station;
    private Arm[] arms;
    /// <summary>
    /// Stays between 0 (folded) and 1 (fully deployed). Every joint angle in Tick is derived from
    /// it.
    /// </summary>
    private float raise;  // deploy factor, eased over RaiseSeconds
    private float sweep;  // phase of the parallel sway, in cycles
    private float bob;    // phase of the torch dip, in cycles
    /// <summary>
    /// Unscaled time before which EnsureReady will not try to build again after a failure.
    /// </summary>
    private float nextBuild;

    private StationWelders(DroneStationMarker station) => this.station = station;

    /// <summary>
    /// Stores the instance on the marker, so each station gets one set of arms no matter how often
    /// this is called.
    /// </summary>
    internal static StationWelders For(DroneStationMarker station) =>
        station.Welders ?? (station.Welders = new StationWelders(station));

    internal void Tick(bool repairing) {
        if (!EnsureReady()) return;
        // Capping dt at 0.1 s stops a long frame hitch from making the arms jump across their
        // phases.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        raise = Mathf.MoveTowards(raise, repairing ? 1f : 0f, dt / RaiseSeconds);
        // Sweep and dip phases only advance while fully raised, so the arms settle into their
        // poses first and then start working.
        bool heal = repairing && raise >= 1f;
        if (heal) {
            sweep += dt / SweepSeconds;
            bob += dt / BobSeconds;
        }
        float elbow = Smooth(raise);
        // The elbow waits until raise passes 0.35 and then uses the remaining 0.65. For example,
        // raise 0.675 gives (0.325 / 0.65) = 0.5, and smoothstep of 0.5 is 0.5, so the forearm is
        // half opened while the shoulder is already near upright.
        float extend = Smooth(Mathf.Clamp01((raise - 0.35f) / 0.65f));
        foreach (Arm arm in arms) {
            // The right arm runs half a cycle apart from the left, so their targets are mirrored.
            // At sweep 0.25, for instance, the left target is +0.2 and the right is -0.2.
            float along = heal || raise >= 1f
                ? Mathf.Sin((sweep + (arm.Side > 0 ? 0.5f : 0f)) * Mathf.PI * 2f) * SweepHalf : 0f;
            Vector3 c = arm.Carriage.localPosition;
            // Capped at 0.5 units per second. The sway's fastest speed is 0.2 * 2π / 3.2 ≈ 0.39,
            // so the carriage follows it, and after a repair it glides back to the dock's Z
            // instead of snapping.
            c.z = Mathf.MoveTowards(c.z, StationModel.DockOffset.z + along, dt * 0.5f);
            arm.Carriage.localPosition = c;
            // Elbow 0 gives -90 degrees about X, laying the arm flat; elbow 1 stands it upright.
            arm.Shoulder.localRotation = Quaternion.Euler(-FoldDegrees * (1f - elbow), 0f, 0f);
            float swing = heal
                ? Mathf.Sin((bob + (arm.Side > 0 ? 0.5f : 0f)) * Mathf.PI * 2f) * BobDegrees : 0f;
            arm.Tilt = Mathf.MoveTowards(arm.Tilt, swing, dt * BobTurnSpeed);
            // Multiplying by Side mirrors the hinge for the two arms. Tilt is scaled by extend as
            // well, so any leftover dip fades out while the forearm folds.
            arm.Elbow.localRotation = Quaternion.Euler(0f, 0f,
                arm.Side * (100f * extend + arm.Tilt * extend));
            Torch(arm, heal, dt);
        }
    }

    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves with zero slope, and for example 0.25 gives 0.15625.
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);

    private void Torch(Arm arm, bool on, float dt) {
        // Only touches SetActive when the state actually changes.
        if (arm.Flame.activeSelf != on) arm.Flame.SetActive(on);
        if (arm.Audio) {
            // Each arm starts at a random point within the first 2 s of the roughly 2.95 s loop,
            // so the two buzzes do not play in step.
            if (on && !arm.Audio.isPlaying) { arm.Audio.time = UnityEngine.Random.Range(0f, 2f); arm.Audio.Play(); }
            else if (!on && arm.Audio.isPlaying) arm.Audio.Stop();
        }
        if (arm.Light) {
            arm.Light.enabled = on;
            if (on && arm.HdLight)
                arm.HdLight.SetIntensity(UnityEngine.Random.Range(120f, 320f), UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        }
        if (!on) return;
        float jitter = UnityEngine.Random.Range(0.75f, 1.25f);
        // 0.022 is the arc sphere's build scale, so this jitters it by ±25% every frame.
        arm.Flame.transform.localScale = Vector3.one * 0.022f * jitter;
        // Sparks come in bursts spaced 0.025 to 0.07 s apart, timed by each arm's own NextSpark.
        if (arm.Sparks && Time.time >= arm.NextSpark) {
            arm.NextSpark = Time.time + UnityEngine.Random.Range(SparkGapLow, SparkGapHigh);
            // Aims outward along the holder's right axis on this arm's side, with a slight upward
            // lift. It falls back to world right if the carriage has no parent.
            Vector3 flyAway = ((arm.Carriage.parent ? arm.Carriage.parent.right : Vector3.right) * arm.Side)
                + Vector3.up * SparkLift;
            arm.Sparks.transform.rotation = Quaternion.LookRotation(flyAway.normalized);
            arm.Sparks.Emit(UnityEngine.Random.Range(SparkBurstLow, SparkBurstHigh));
        }
    }

    private bool EnsureReady() {
        // Once the arms exist, building never runs again.
        if (arms != null) return true;
        if (Time.unscaledTime < nextBuild) return false;
        // Sets the retry time before building starts, so a build that throws is not attempted
        // again for five seconds.
        nextBuild = Time.unscaledTime + 5f;
        GameObject holder = null;
        try {
            // Prefers the HDRP lit shader and otherwise uses Standard. Make only sets the
            // properties that the chosen shader has.
            Shader lit = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            Material Make(Color color, float smoothness, float metallic) {
                Material m = new Material(lit);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                return m;
            }
            Shader unlitShader = Shader.Find("HDRP/Unlit") ?? lit;
            Material steel = Make(new Color(0.42f, 0.43f, 0.44f), 0.5f, 0.85f);
            Material seam = Make(new Color(0.09f, 0.095f, 0.1f), 0.35f, 0.3f);
            Material caution = Make(new Color(1f, 0.62f, 0.05f), 0.35f, 0f);
            Material tipMetal = Make(new Color(0.72f, 0.42f, 0.22f), 0.6f, 1f);
            // The two unlit materials use colours scaled well above 1, so the sparks and arc
            // render brighter than the lit parts.
            Material glow = new Material(unlitShader) { name = "Welder spark" };
            if (glow.HasProperty("_UnlitColor")) glow.SetColor("_UnlitColor", new Color(1f, 0.82f, 0.25f) * 10f);
            Material arcGlow = new Material(unlitShader);
            if (arcGlow.HasProperty("_UnlitColor")) arcGlow.SetColor("_UnlitColor", new Color(0.75f, 0.88f, 1f) * 8f);

            holder = new GameObject("Station welders") { layer = 0 };
            holder.transform.SetParent(station.transform, false);
            Vector3 dock = StationModel.DockOffset;
            // The dock surface height in the holder's space. The shoulder pivot goes 5 cm above
            // it.
            float dockWorldY = StationDetailRules.Top - StationModel.ModelOrigin.y;
            float shoulderY = dockWorldY + 0.05f;
            float restOffset = dock.y + TipLift;
            // The upper arm is made long enough that the elbow sits above TipLift over the dock by
            // the forearm's drop, Forearm * sin(10°) ≈ 0.02. It is never shorter than 0.15.
            float upperArm = Mathf.Max(0.15f,
                restOffset + Forearm * Mathf.Sin(ForearmDrop * Mathf.Deg2Rad) - shoulderY);

            arms = new Arm[2];
            for (int i = 0; i < 2; i++) {
                // Index 0 is the left arm (-1) and index 1 the right (+1). Side mirrors every
                // offset and angle below.
                float side = i == 0 ? -1f : 1f;
                Arm arm = new Arm { Side = side };
                float out_ = dock.x + side * ShoulderOut;
                float span = 0.52f; // along the hull's Z, under both shoulders
                // Carriage rail: thin bar under the carriage with its own housing past the wall.
                DroneHealBeam.Part(PrimitiveType.Cube, holder.transform, "Welder rail",
                    new Vector3(out_, shoulderY - 0.045f, dock.z),
                    new Vector3(0.03f, 0.025f, span), seam).layer = 0;
                // The housing reaches from the hull wall out to the carriage's X plus 15 mm. Its
                // centre is halfway along, and the caution stripe caps the outer end.
                float railInner = side * StationDetailRules.Half - StationModel.ModelOrigin.x;
                float housingLength = Mathf.Abs(out_ - railInner) + 0.015f;
                float housingCenter = railInner + side * housingLength * 0.5f;
                DroneHealBeam.Part(PrimitiveType.Cube, holder.transform, "Welder rail housing",
                    new Vector3(housingCenter, dockWorldY - 0.02f, dock.z),
                    new Vector3(housingLength, 0.06f, span + 0.02f), steel).layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cube, holder.transform, "Welder rail housing stripe",
                    new Vector3(railInner + side * housingLength, dockWorldY - 0.02f, dock.z),
                    new Vector3(0.003f, 0.014f, span), caution).layer = 0;
                foreach (float cheek in new[] { -1f, 1f }) {
                    // Puts one brace and bolt 0.24 from the dock's Z at each end of the rail.
                    float wall = dock.z + cheek * (span * 0.5f - 0.02f);
                    DroneHealBeam.Part(PrimitiveType.Cube, holder.transform, "Welder rail brace",
                        new Vector3(railInner + side * housingLength * 0.35f, dockWorldY - 0.1f, wall),
                        new Vector3(housingLength * 0.7f, 0.12f, 0.02f), seam).layer = 0;
                    GameObject brace = DroneHealBeam.Part(PrimitiveType.Cylinder, holder.transform, "Welder rail bolt",
                        new Vector3(railInner + side * 0.004f, dockWorldY - 0.13f, wall),
                        new Vector3(0.018f, 0.005f, 0.018f), steel);
                    brace.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    brace.layer = 0;
                }

                // The hierarchy goes carriage, shoulder, elbow, tip. Tick moves the carriage along
                // Z and rotates only the shoulder and elbow; everything hangs off those pivots.
                GameObject carriageObj = new GameObject("Welder carriage") { layer = 0 };
                Transform carriage = carriageObj.transform;
                carriage.SetParent(holder.transform, false);
                carriage.localPosition = new Vector3(out_, shoulderY, dock.z);
                DroneHealBeam.Part(PrimitiveType.Cube, carriage, "Welder carriage block", new Vector3(0f, -0.025f, 0f),
                    new Vector3(0.055f, 0.05f, 0.07f), seam).layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cube, carriage, "Welder carriage stripe",
                    new Vector3(side * 0.0285f, -0.025f, 0f), new Vector3(0.002f, 0.012f, 0.072f), caution).layer = 0;

                // Shoulder pivot swings the whole arm up over the hull.
                GameObject shoulderObj = new GameObject("Welder shoulder") { layer = 0 };
                Transform shoulder = shoulderObj.transform;
                shoulder.SetParent(carriage, false);
                GameObject shoulderHub = DroneHealBeam.Part(PrimitiveType.Cylinder, shoulder, "Welder shoulder hub",
                    Vector3.zero, new Vector3(0.05f, 0.018f, 0.05f), steel);
                shoulderHub.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                shoulderHub.layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cube, shoulder, "Welder upper arm",
                    new Vector3(0f, upperArm * 0.5f, 0f), new Vector3(0.028f, upperArm, 0.028f), steel).layer = 0;
                // Service cable laid along the arm.
                DroneHealBeam.Part(PrimitiveType.Cube, shoulder, "Welder cable",
                    new Vector3(-side * 0.018f, upperArm * 0.5f, 0.012f), new Vector3(0.008f, upperArm * 0.9f, 0.008f),
                    seam).layer = 0;

                // Elbow hinge folds the torch out over the hull.
                GameObject elbowObj = new GameObject("Welder elbow") { layer = 0 };
                Transform elbow = elbowObj.transform;
                elbow.SetParent(shoulder, false);
                // The elbow pivot sits at the top of the upper arm, so the shoulder rotation
                // carries it along.
                elbow.localPosition = new Vector3(0f, upperArm, 0f);
                GameObject elbowJoint = DroneHealBeam.Part(PrimitiveType.Cylinder, elbow, "Welder elbow joint",
                    Vector3.zero, new Vector3(0.038f, 0.016f, 0.038f), seam);
                elbowJoint.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                elbowJoint.layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cube, elbow, "Welder forearm",
                    new Vector3(0f, Forearm * 0.45f, 0f), new Vector3(0.022f, Forearm * 0.9f, 0.022f), steel).layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cylinder, elbow, "Welder torch",
                    new Vector3(0f, Forearm * 0.92f, 0f), new Vector3(0.02f, 0.022f, 0.02f), seam).layer = 0;
                DroneHealBeam.Part(PrimitiveType.Cylinder, elbow, "Welder torch tip",
                    new Vector3(0f, Forearm + 0.006f, 0f), new Vector3(0.012f, 0.01f, 0.012f), tipMetal).layer = 0;

                GameObject tipObj = new GameObject("Welder tip") { layer = 0 };
                Transform tip = tipObj.transform;
                tip.SetParent(elbow, false);
                tip.localPosition = new Vector3(0f, 0.135f, 0f); // the arc sits in the torch mouth

                arm.Flame = DroneHealBeam.Part(PrimitiveType.Sphere, tip, "Welder arc",
                    Vector3.zero, Vector3.one * 0.022f, arcGlow);
                arm.Flame.layer = 0;
                arm.Flame.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                // The arc starts hidden; Torch shows it only while healing.
                arm.Flame.SetActive(false);
                GameObject lightObj = new GameObject("Welder light") { layer = 0 };
                lightObj.transform.SetParent(tip, false);
                arm.Light = lightObj.AddComponent<Light>();
                arm.Light.type = LightType.Point;
                arm.Light.color = new Color(0.7f, 0.85f, 1f);
                arm.Light.range = 2.5f;
                arm.Light.shadows = LightShadows.None;
                arm.Light.enabled = false;
                // HDRP needs its extra light data on the light. Intensity is set in lumens by
                // Torch each frame.
                arm.HdLight = lightObj.AddComponent<HDAdditionalLightData>();
                HDAdditionalLightData.InitDefaultHDAdditionalLightData(arm.HdLight);
                arm.HdLight.EnableColorTemperature(false);
                arm.HdLight.SetColor(new Color(0.7f, 0.85f, 1f), -1f);
                arm.HdLight.SetRange(2.5f);
                arm.Sparks = Sparks(tip, glow);
                AudioSource buzzAudio = tipObj.AddComponent<AudioSource>();
                buzzAudio.clip = Buzz();
                buzzAudio.loop = true;
                buzzAudio.playOnAwake = false;
                buzzAudio.spatialBlend = 1f;
                buzzAudio.dopplerLevel = 0f;
                buzzAudio.minDistance = 1.5f;
                buzzAudio.maxDistance = 18f;
                buzzAudio.rolloffMode = AudioRolloffMode.Linear;
                buzzAudio.volume = 0.32f;
                // A slightly different pitch on each side keeps the two loops from sounding
                // identical.
                buzzAudio.pitch = side > 0f ? 1.04f : 0.97f;
                arm.Audio = buzzAudio;

                arm.Carriage = carriage;
                arm.Shoulder = shoulder;
                arm.Elbow = elbow;
                arm.Tip = tip;
                arms[i] = arm;
            }
            // arms is already set, so the EnsureReady call inside Tick returns at once. With raise
            // at 0, this pass puts the arms into their folded pose and turns the torches off.
            Tick(false);
            return true;
        } catch (Exception e) {
            // Removes any half-built geometry and clears arms, so the next attempt starts from
            // scratch.
            if (holder) Object.Destroy(holder);
            arms = null;
            Plugin.Instance.Report("Station welding arms failed", e);
            return false;
        }
    }

    private static ParticleSystem Sparks(Transform tip, Material glow) {
        GameObject sparkObj = new GameObject("Welder sparks") { layer = 0 };
        // The object stays inactive while it is configured and is switched on only once every
        // module is set.
        sparkObj.SetActive(false);
        sparkObj.transform.SetParent(tip, false);
        ParticleSystem sparks = sparkObj.AddComponent<ParticleSystem>();
        // The system must be stopped before main.duration can be changed.
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = sparks.main;
        main.playOnAwake = false;
        main.loop = true;
        main.duration = 1f;
        main.maxParticles = 300;
        // Sparks simulate in world space, so ones already emitted keep their path while the arm
        // keeps moving.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(SparkLifeLow, SparkLifeHigh);
        main.startSpeed = new ParticleSystem.MinMaxCurve(SparkSpeedLow, SparkSpeedHigh);
        main.startSize = new ParticleSystem.MinMaxCurve(SparkWidthLow, SparkWidthHigh);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.45f), new Color(1f, 0.7f, 0.18f));
        main.gravityModifier = SparkGravity;
        ParticleSystem.EmissionModule emission = sparks.emission;
        emission.enabled = true;
        // No steady emission; Torch's Emit bursts are the only source of sparks, and Play keeps
        // simulating them.
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = SparkFan;
        shape.radius = 0.004f;
        shape.radiusThickness = 1f;
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = sparks.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Sparks keep full size, shrink to 80% by 60% of their life, and reach zero at the end.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.6f, 0.8f), new Keyframe(1f, 0f)));
        ParticleSystemRenderer rendererFx = sparkObj.GetComponent<ParticleSystemRenderer>();
        rendererFx.sharedMaterial = glow;
        // Stretch mode draws each spark as a streak along its velocity, with the length set by
        // velocityScale and lengthScale.
        rendererFx.renderMode = ParticleSystemRenderMode.Stretch;
        rendererFx.velocityScale = SparkStretch;
        rendererFx.lengthScale = 2f;
        rendererFx.shadowCastingMode = ShadowCastingMode.Off;
        rendererFx.receiveShadows = false;
        sparkObj.SetActive(true);
        sparks.Play(false);
        return sparks;
    }

    private static AudioClip buzz;
    private static AudioClip Buzz() {
        // Built once and shared through the static field by every instance.
        if (buzz) return buzz;
        int rate = 44100;
        int total = rate * 3;
        float[] sample = new float[total];
        // A fixed seed makes the clip the same on every run.
        System.Random rng = new System.Random(2636);
        float low = 0f;
        float level = 0.6f;
        float target = 0.6f;
        float crackle = 0f;
        for (int i = 0; i < total; i++) {
            float t = i / (float)rate;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            // A one-pole low-pass of the noise. Subtracting 60% of it below leaves a brighter
            // hiss.
            low += (noise - low) * 0.25f;
            float hiss = noise - low * 0.6f;
            // Slow level drift and sparse crackles keep the hiss from sounding synthetic.
            if (i % 2205 == 0) target = 0.45f + (float)rng.NextDouble() * 0.55f;
            level += (target - level) * 0.0015f;
            // Starts a crackle with a chance of about 40 per second. The 0.9965 decay halves it in
            // about 198 samples, roughly 4.5 ms.
            if (rng.NextDouble() < 0.0009) crackle = 1f;
            crackle *= 0.9965f;
            // Transformer mains hum under the arc.
            float hum = Mathf.Sin(t * 120f * Mathf.PI * 2f) * 0.18f
                + Mathf.Sin(t * 240f * Mathf.PI * 2f) * 0.07f;
            // The crackle only affects the hiss, while the hum rises slightly with level. The sum
            // is scaled by 0.7 and clamped to the valid range of -1 to 1.
            sample[i] = Mathf.Clamp((hiss * (0.35f * level + 0.5f * crackle) + hum * (0.6f + 0.4f * level)) * 0.7f, -1f, 1f);
        }
        // Seamless loop: blend the clip's tail into its head over a short crossfade.
        int fade = 2205;
        for (int i = 0; i < fade; i++) {
            float a = i / (float)fade;
            // At i = 0 the head takes sample[total - fade], which is the sample that follows the
            // new last sample. Once the tail is cut, the end of the clip runs straight into its
            // start.
            sample[i] = sample[i] * a + sample[total - fade + i] * (1f - a);
        }
        // Drops the tail that was blended into the head, leaving 130,095 samples, about 2.95 s.
        System.Array.Resize(ref sample, total - fade);
        buzz = AudioClip.Create("Station welder", sample.Length, 1, rate, false);
        buzz.SetData(sample, 0);
        return buzz;
    }

    /// <summary>
    /// Holds the state for one arm: its joint transforms, torch effects, side sign, next spark
    /// time, and current dip angle in degrees (Tilt).
    /// </summary>
    private sealed class Arm {
        internal Transform Carriage, Shoulder, Elbow, Tip;
        internal GameObject Flame;
        internal Light Light;
        internal HDAdditionalLightData HdLight;
        internal ParticleSystem Sparks;
        internal AudioSource Audio;
        internal float Side, NextSpark, Tilt;
    }
}
}
