/*
 * Drives the visible damage state of one drone from per-frame health readings. Tick compares each
 * reading with the last one to detect fresh hits, builds the whole effect rig lazily through
 * EnsureReady the first time anything must show, and then steers smoke, spark bursts, crackle
 * arcs, a snapped rotor stub and a point light from the damage level. Strike only raises flags
 * that the next Tick consumes. Glow materials are static and shared by every instance, while the
 * static list of built effects lets Sweep destroy rigs whose drone has gone.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace UtilityDrone
{
    // Damage effects for a wounded drone: casing smoke from the smoke mount
    // (DamageLayout.SmokePoint), sparks, embers and short arcs while the drone
    // is wounded, a snapped rotor stub when critical, and a bright discharge
    // with a flashing light the instant it takes a strike.
    internal sealed class DroneDamage
    {
        internal const float SmokeTop = 0.316f;
        internal const float SmokeCone = 8f;
        internal const float SmokeVent = 0.015f;
        /// <summary>
        /// Divisor for the smoke size curve: a puff is born at 1/6 of its start size, so a 0.8
        /// start size begins near 0.13.
        /// </summary>
        internal const float SmokeGrow = 6f;
        // Smoke rates in particles per second: thin from tier 2 on, black from tier 3 on.
        internal const float LightSmoke = 18f;
        internal const float HeavySmoke = 60f;
        // Crackle intervals: critical damage, then lighter wounds.
        internal const float CrackleGapMin = 0.12f;
        internal const float CrackleGapMax = 0.5f;
        internal const float OddCrackleMin = 1.2f;
        internal const float OddCrackleMax = 3.5f;
        // How long a crackle's flash lasts.
        internal const float FlashSeconds = 0.1f;
        // Light intensities are in lumens.
        internal const float FlashLumens = 500f;
        // The bright single-pulse knock on a fresh strike.
        internal const float HitFlashLumens = 900f;
        internal const int SnappedRotor = 0;

        /// <summary>
        /// Size of the short crackle-arc pool. It is also the exclusive upper bound of Random.Range
        /// for critical crackles, so those draw one or two arcs.
        /// </summary>
        private const int Arcs = 3;

        // One discharge after a strike: branching bolts out from the hull,
        // with a bright afterglow the light picks up.
        internal const float ZapSeconds = 1f;
        internal const float ZapLumens = 2500f;
        internal const float ZapRange = 7f;
        /// <summary>
        /// Used three ways: as the farthest a bolt extends past the hull, as the point along a zap
        /// line where its width has tapered to 0.55, and as the chance that a reshape draws a fresh
        /// bolt instead of re-wiggling the old one.
        /// </summary>
        internal const float ZapReach = 0.6f;
        /// <summary>
        /// Also used as the zap reshape interval in seconds and as the height of the OnSkin
        /// ellipsoid centre.
        /// </summary>
        internal const float ZapWidth = 0.03f;
        internal const int ZapArcs = 7;
        // Burst sizes per discharge.
        internal const int ZapSparks = 70;
        internal const int ZapEmbers = 30;

        // Every built effect, so Sweep can drop those whose drone or holder is gone.
        private static readonly System.Collections.Generic.List<DroneDamage> built =
            new System.Collections.Generic.List<DroneDamage>();

        private readonly DroneMarker marker;

        /// <summary>
        /// Root of every built effect. When it is destroyed, Sweep drops this entry and EnsureReady
        /// builds a fresh set.
        /// </summary>
        private GameObject holder;
        private GameObject stub;
        private ParticleSystem smoke;
        private ParticleSystem electric;
        private ParticleSystem embers;
        private readonly LineRenderer[] arcs = new LineRenderer[Arcs];
        /// <summary>
        /// Seconds each crackle arc has left to live; zero or below marks the slot free for Crackle
        /// to reuse.
        /// </summary>
        private readonly float[] arcLife = new float[Arcs];
        private readonly LineRenderer[] zapArcs = new LineRenderer[ZapArcs];
        /// <summary>
        /// Seconds left in the current discharge, counting down from ZapSeconds.
        /// </summary>
        private float zapLeft;
        private float nextZapShape;
        /// <summary>
        /// Set by Strike and cleared only once a tick gets past EnsureReady, so a strike that lands
        /// before the rig can be built still discharges once it is.
        /// </summary>
        private bool zapStart;
        private Light light;
        private HDAdditionalLightData hdLight;
        /// <summary>
        /// Unscaled time before which EnsureReady will not try to build again.
        /// </summary>
        private float nextBuild;
        private float nextCrackle;
        private float nextArcShape;
        /// <summary>
        /// Seconds left on the current crackle flash, from FlashSeconds down to zero.
        /// </summary>
        private float flash;
        private float flashLumens = FlashLumens;
        /// <summary>
        /// Whether the smoke was last told to play, so Play and Stop run only on transitions.
        /// </summary>
        private bool emitting;
        private bool snapped;
        /// <summary>
        /// Stub position in the drone's local space, captured once when the stub is built; Crackle
        /// treats it as a point local to the holder.
        /// </summary>
        private Vector3 stubPoint;
        // One glowing material per effect colour, shared by every receiver.
        private static Material electricGlow;
        private static Material emberGlow;
        private static Material arcGlow;
        private static Material zapGlow;

        /// <summary>
        /// NaN makes the first tick unable to register a health drop.
        /// </summary>
        private float lastHealth = float.NaN;
        /// <summary>
        /// Damage level applied on the previous tick; starting at -1 means the first damaged tick
        /// normally sees a change and configures the smoke.
        /// </summary>
        private int tier = -1;
        private bool struck;

        private DroneDamage(DroneMarker marker)
        {
            this.marker = marker;
        }

        // Drops effects whose drone or effect root has been destroyed.
        internal static void Sweep()
        {
            // Walks backward so that RemoveAt never shifts an entry that has not been visited yet.
            for (int i = built.Count - 1; i >= 0; i--)
            {
                DroneDamage effect = built[i];
                if (!effect.marker || !effect.holder)
                {
                    // Only the marker may be gone while the holder survives, so the orphaned
                    // effects are destroyed here.
                    if (effect.holder) UnityEngine.Object.Destroy(effect.holder);
                    built.RemoveAt(i);
                }
            }
        }

        internal static DroneDamage For(DroneMarker marker)
        {
            // One effect per drone, created on first request and cached on the marker; no objects
            // are built until Tick needs them.
            return marker.DamageEffect ??= new DroneDamage(marker);
        }

        // Marks a hit: the next tick crackles and starts one discharge.
        internal void Strike()
        {
            struck = true;
            zapStart = true;
        }

        /// <summary>
        /// Creates an HDRP unlit material whose colour is multiplied by intensity into HDR range so
        /// it reads as glowing. For example, the ember colour times 10 gives a red channel of 10. A
        /// missing shader throws, and EnsureReady catches it.
        /// </summary>
        private static Material Glow(Color color, float intensity, string name)
        {
            Shader unlit = Shader.Find("HDRP/Unlit")
                ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
            Material material = new Material(unlit);
            material.name = name;
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", color * intensity);
            }
            return material;
        }

        /// <summary>
        /// Returns whether the rig exists, building it on demand. Build attempts are spaced at
        /// least 5 seconds apart in unscaled time, whether they fail or the template is missing.
        /// Any exception rolls back every partly built object and reports the error.
        /// </summary>
        private bool EnsureReady()
        {
            if (holder) return true;
            if (Time.unscaledTime < nextBuild) return false;
            // The next attempt is scheduled before trying, so a failure or a missing template
            // waits out the full 5 seconds.
            nextBuild = Time.unscaledTime + 5f;
            ParticleSystem template = SmokePlume.Template();
            if (!template) return false;

            try
            {
                // Static materials are created once and then shared by every drone's rig.
                electricGlow ??= Glow(new Color(0.72f, 0.86f, 1f), 14f, "Drone spark electric");
                emberGlow ??= Glow(new Color(1f, 0.55f, 0.16f), 10f, "Drone spark ember");
                arcGlow ??= Glow(new Color(0.6f, 0.8f, 1f), 18f, "Drone arc");
                zapGlow ??= Glow(new Color(0.7f, 0.87f, 1f), 16f, "Drone zap");

                holder = new GameObject("Drone damage")
                {
                    layer = marker.gameObject.layer,
                };
                // The effect is registered as soon as the holder exists. If a later step throws,
                // the catch destroys the holder and Sweep then drops the entry.
                built.Add(this);
                Vector3 position = marker.transform.position;
                Color gray = new Color(0.12f, 0.11f, 0.1f);
                Color darkGray = new Color(0.3f, 0.29f, 0.27f);
                smoke = SmokePlume.Emitter(template, holder.transform, "smoke",
                    position, "Drone damage ");
                smoke.transform.localPosition = DamageLayout.SmokePoint;
                SmokePlume.Shape(smoke, ParticleSystemShapeType.Cone,
                    SmokeVent, new Vector3(-90f, 0f, 0f), SmokeCone);
                SmokePlume.Main(smoke, 2.2f, 2.6f, 0.7f, 0.9f, 0.5f, 0.6f, gray, darkGray);
                SmokePlume.Drag(smoke, OddCrackleMin);
                SmokePlume.Fade(smoke, gray, darkGray, 1f);
                SmokePlume.Rise(smoke, 0.35f);
                SmokePlume.Billow(smoke);
                ParticleSystem.MainModule smokeMain = smoke.main;
                smokeMain.loop = true;
                smokeMain.duration = 1f;
                smokeMain.maxParticles = 500;
                ParticleSystem.SizeOverLifetimeModule growth = smoke.sizeOverLifetime;
                growth.enabled = true;
                // Size multiplier over lifetime: 1/6 at birth, 0.5 at 30% of life and full size at
                // death, so a plume widens as it rises.
                growth.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f / SmokeGrow),
                    new Keyframe(0.3f, 0.5f),
                    new Keyframe(1f, 1f)));
                // Each puff swirls as it rises and spreads.
                ParticleSystem.RotationOverLifetimeModule swirl = smoke.rotationOverLifetime;
                swirl.enabled = true;
                swirl.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
                ParticleSystem.EmissionModule smokeEmission = smoke.emission;
                smokeEmission.rateOverTime = LightSmoke;

                // Arguments are lifetime, size and speed ranges followed by gravity. Electric
                // sparks are short-lived, fast and light, while embers live longer and fall
                // harder.
                electric = Sparks(template, "electric sparks", electricGlow,
                    0.06f, 0.16f, 0.005f, 0.009f, 0.6f, 1.6f, 0.4f);
                embers = Sparks(template, "ember sparks", emberGlow,
                    0.18f, 0.4f, 0.006f, 0.011f, 0.3f, 1f, 0.9f);

                // Pool of short crackle arcs. Each has seven points, is drawn in holder-local
                // space and starts hidden until Crackle enables it.
                for (int i = 0; i < Arcs; i++)
                {
                    GameObject arcObject = new GameObject("Drone damage arc")
                    {
                        layer = marker.gameObject.layer,
                    };
                    arcObject.transform.SetParent(holder.transform, false);
                    LineRenderer arc = arcObject.AddComponent<LineRenderer>();
                    arc.sharedMaterial = arcGlow;
                    arc.useWorldSpace = false;
                    arc.positionCount = 7;
                    arc.widthMultiplier = 0.009f;
                    arc.numCapVertices = 0;
                    arc.shadowCastingMode = ShadowCastingMode.Off;
                    arc.receiveShadows = false;
                    arc.enabled = false;
                    arcs[i] = arc;
                }

                // Pool of discharge bolts with twelve points each. The width curve tapers every
                // bolt from full width at its root to 8% at its tip.
                for (int i = 0; i < ZapArcs; i++)
                {
                    GameObject arcObject = new GameObject("Drone zap arc")
                    {
                        layer = marker.gameObject.layer,
                    };
                    arcObject.transform.SetParent(holder.transform, false);
                    LineRenderer arc = arcObject.AddComponent<LineRenderer>();
                    arc.sharedMaterial = zapGlow;
                    arc.useWorldSpace = false;
                    arc.positionCount = 12;
                    arc.widthMultiplier = ZapWidth;
                    arc.numCapVertices = 0;
                    arc.widthCurve = new AnimationCurve(
                        new Keyframe(0f, 1f), new Keyframe(ZapReach, 0.55f), new Keyframe(1f, 0.08f));
                    arc.shadowCastingMode = ShadowCastingMode.Off;
                    arc.receiveShadows = false;
                    arc.enabled = false;
                    zapArcs[i] = arc;
                }

                GameObject lightObject = new GameObject("Drone damage light")
                {
                    layer = marker.gameObject.layer,
                };
                lightObject.transform.SetParent(holder.transform, false);
                lightObject.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                light = lightObject.AddComponent<Light>();
                Color glowColor = new Color(0.65f, 0.82f, 1f);
                light.type = LightType.Point;
                light.color = glowColor;
                // Outside a discharge the light covers a 3.5-unit radius; Tick widens it to
                // ZapRange while a discharge lasts.
                light.range = OddCrackleMax;
                light.shadows = LightShadows.None;
                light.enabled = false;
                hdLight = lightObject.AddComponent<HDAdditionalLightData>();
                // HDRP needs its additional light data initialised. Colour temperature is turned
                // off so the light uses glowColor directly.
                HDAdditionalLightData.InitDefaultHDAdditionalLightData(hdLight);
                hdLight.EnableColorTemperature(false);
                hdLight.SetColor(glowColor, -1f);
                hdLight.SetRange(OddCrackleMax);
                hdLight.SetIntensity(FlashLumens, LightUnit.Lumen);

                // Built inside the try so that a missing Lit shader also rolls back the whole rig.
                BuildStub();
                return true;
            }
            catch (Exception err)
            {
                // Rolls back to the unbuilt state, so the next attempt after nextBuild starts from
                // scratch.
                if (holder) UnityEngine.Object.Destroy(holder);
                if (stub) UnityEngine.Object.Destroy(stub);
                holder = stub = null;
                smoke = electric = embers = null;
                light = null;
                hdLight = null;
                for (int i = 0; i < Arcs; i++) arcs[i] = null;
                for (int i = 0; i < ZapArcs; i++) zapArcs[i] = null;
                Plugin.Instance.Report("Drone damage effect failed", err);
                return false;
            }
        }

        private ParticleSystem Sparks(ParticleSystem source, string name, Material material,
            float lifeLow, float lifeHigh, float sizeLow, float sizeHigh,
            float speedLow, float speedHigh, float gravity)
        {
            ParticleSystem sparks = SmokePlume.Emitter(source, holder.transform, name,
                marker.transform.position, "Drone damage ");
            sparks.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            SmokePlume.Shape(sparks, ParticleSystemShapeType.Sphere, 0.02f, Vector3.zero, 25f);
            SmokePlume.Main(sparks, lifeLow, lifeHigh, sizeLow, sizeHigh,
                speedLow, speedHigh, Color.white, Color.white);
            ParticleSystem.MainModule main = sparks.main;
            main.loop = true;
            main.duration = 1f;
            main.maxParticles = 200;
            main.gravityModifier = gravity;
            ParticleSystem.SizeOverLifetimeModule size = sparks.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.7f, 0.8f), new Keyframe(1f, 0f)));
            ParticleSystem.ColorOverLifetimeModule colors = sparks.colorOverLifetime;
            colors.enabled = false;
            ParticleSystemRenderer renderer = sparks.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            // Stretched along travel so each spark reads as a streak.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.015f;
            renderer.lengthScale = 1.2f;
            return sparks;
        }

        private void BuildStub()
        {
            // Only the first rotor is replaced. With no rotor, or a rotor without a parent, no
            // stub is built and Snap will never hide the rotor.
            Transform rotor = marker.Rotors.Length > 0 ? marker.Rotors[0] : null;
            if (!rotor || !rotor.parent) return;

            // The rotor's visible half-width from its own mesh, so the stub
            // is rotor-scale on this hull and robust to other drone shapes.
            float sweep = 0.12f;
            MeshFilter rotorMesh = rotor.GetComponent<MeshFilter>();
            if (rotorMesh && rotorMesh.sharedMesh)
            {
                Bounds size = rotorMesh.sharedMesh.bounds;
                // Larger of the mesh's scaled X and Z half-extents, clamped to 0.04–0.4. For
                // example, an extent of 0.5 at scale 0.3 gives 0.15.
                sweep = Mathf.Clamp(Mathf.Max(
                    Mathf.Abs(size.extents.x * rotor.localScale.x),
                    Mathf.Abs(size.extents.z * rotor.localScale.z)), 0.04f, 0.4f);
            }

            Shader lit = Shader.Find("HDRP/Lit")
                ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
            Material charred = new Material(lit);
            charred.name = "Drone snapped rotor";
            if (charred.HasProperty("_BaseColor"))
                charred.SetColor("_BaseColor", new Color(0.07f, 0.07f, 0.075f));
            if (charred.HasProperty("_Smoothness")) charred.SetFloat("_Smoothness", 0.2f);

            stub = new GameObject("Drone snapped rotor")
            {
                layer = rotor.gameObject.layer,
            };
            stub.transform.SetParent(rotor.parent, false);
            stub.transform.localPosition = rotor.localPosition;
            stub.transform.localRotation = rotor.localRotation;

            void part(PrimitiveType type, string name, Vector3 position, Vector3 scale, Vector3 euler)
            {
                GameObject piece = DroneHealBeam.Part(type, stub.transform, name,
                    position, scale, charred);
                piece.layer = stub.layer;
                piece.transform.localRotation = Quaternion.Euler(euler);
            }

            // The hub and blade stubs, snapped level with the rotor hub plane.
            part(PrimitiveType.Cylinder, "Snapped hub",
                new Vector3(0f, 0.006f, 0f), new Vector3(0.03f, 0.012f, 0.03f), Vector3.zero);
            // The blade is centred at 0.17 sweep and spans 0.34 sweep, so it runs from the hub
            // outward; the sliver covers the same distance on the opposite side at 0.14 sweep
            // long.
            part(PrimitiveType.Cube, "Snapped blade",
                new Vector3(sweep * 0.17f, -0.004f, 0f),
                new Vector3(sweep * 0.34f, 0.005f, 0.026f), new Vector3(12f, 8f, -16f));
            part(PrimitiveType.Cube, "Snapped blade sliver",
                new Vector3(-sweep * 0.07f, 0.002f, 0.004f),
                new Vector3(sweep * 0.14f, 0.004f, 0.018f), new Vector3(-6f, -14f, 9f));

            // Hidden until Snap shows it. The stub is parented beside the rotor, so it follows the
            // drone on its own.
            stub.SetActive(false);
            stubPoint = marker.transform.InverseTransformPoint(stub.transform.position);
        }

        private void Snap(bool on)
        {
            // Acts only on a change. Turning on needs both stub and rotor; turning off restores
            // the rotor even when no stub exists.
            if (snapped == on) return;
            Transform rotor = marker.Rotors.Length > 0 ? marker.Rotors[0] : null;
            if (on && (!stub || !rotor)) return;
            snapped = on;
            if (rotor) rotor.gameObject.SetActive(!on);
            if (stub) stub.SetActive(on);
        }

        /// <summary>
        /// Per-frame update driven by the damage level, current health and the drone's position and
        /// yaw. It detects a knock, builds the rig when needed, places it, swaps the rotor, sets
        /// the smoke for the damage level, fires crackles and discharges, and finally sets the
        /// light.
        /// </summary>
        internal void Tick(int damage, float health, Vector3 position, float yaw)
        {
            // Parsed as (finite drop of more than 0.5) || struck. For example, going from 80 to
            // 79.6 is no knock, while 80 to 79 is.
            bool knocked = Rules.Finite(lastHealth) && Rules.Finite(health)
                && health < lastHealth - 0.5f || struck;
            struck = false;
            lastHealth = health;
            bool damaged = damage >= HealthRules.Damaged;

            // Nothing to show and nothing built yet: leave the drone untouched.
            if (!damaged && !knocked && !holder)
            {
                // The level is still recorded here, so a later rise into a damaged level counts as
                // a change.
                tier = damage;
                return;
            }
            // Until the rig is built, nothing below runs. zapStart stays set, but struck has
            // already been cleared.
            if (!EnsureReady()) return;

            // Keep the plume at its mount point.
            smoke.transform.localPosition = DamageLayout.SmokePoint;
            // The rig follows position and yaw only, so the plume stays upright whatever the
            // drone's pitch or roll; non-finite input leaves it where it was.
            if (Rules.Finite(position.x) && Rules.Finite(position.y) && Rules.Finite(position.z) && Rules.Finite(yaw))
            {
                holder.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            }

            bool critical = damage >= HealthRules.Critical;
            Snap(critical);

            if (!damaged)
            {
                // Without a lasting wound the smoke stops emitting and dissipates.
                if (emitting)
                {
                    // StopEmitting lets existing puffs finish their lifetime instead of vanishing.
                    emitting = false;
                    smoke.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            else
            {
                // The smoke is reconfigured only when the damage level changes, not every tick.
                if (damage != tier)
                {
                    // Tier 2 starts a thin casing-smoke plume; tier 3 builds it
                    // into a dense, heavy black column.
                    ParticleSystem.MainModule main = smoke.main;
                    main.startSize = critical ? new ParticleSystem.MinMaxCurve(1f, 1.3f) : new ParticleSystem.MinMaxCurve(0.7f, 0.9f);
                    main.startSpeed = critical ? new ParticleSystem.MinMaxCurve(0.6f, 0.75f) : new ParticleSystem.MinMaxCurve(0.5f, 0.6f);
                    main.startLifetime = critical ? new ParticleSystem.MinMaxCurve(2.8f, 3.2f) : new ParticleSystem.MinMaxCurve(2.2f, 2.6f);
                    main.startColor = critical
                        ? new ParticleSystem.MinMaxGradient(new Color(0.16f, 0.15f, 0.14f, 0.55f), new Color(0.26f, 0.25f, 0.24f, 0.45f))
                        : new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.44f, 0.42f, 0.38f), new Color(0.6f, 0.58f, 0.56f, 0.28f));
                    ParticleSystem.EmissionModule emission = smoke.emission;
                    emission.rateOverTime = critical ? HeavySmoke : LightSmoke;
                    // Gentle drift: light wind at tier 2, stronger at tier 3.
                    ParticleSystem.NoiseModule noise = smoke.noise;
                    noise.strength = critical
                        ? new ParticleSystem.MinMaxCurve(0.15f) : new ParticleSystem.MinMaxCurve(0.1f);
                    noise.frequency = 0.5f;
                    noise.scrollSpeed = 0.1f;
                    SmokePlume.Rise(smoke, critical ? 0.5f : 0.35f);
                    // A critical level crackles on this same tick; a lighter wound waits 0.5–2
                    // seconds before its first crackle.
                    nextCrackle = Time.time + (critical ? 0f : Random.Range(0.5f, 2f));
                }
                if (!emitting)
                {
                    emitting = true;
                    smoke.Play(false);
                }
            }
            tier = damage;
            // Spark emitters are restarted whenever they are not playing, including at undamaged
            // levels once the rig exists.
            if (!electric.isPlaying) electric.Play(false);
            if (!embers.isPlaying) embers.Play(false);

            if (knocked)
            {
                // A knock always gives the largest crackle: 3 arcs (as many as are free), 14
                // sparks, 8 embers and a 900-lumen flash.
                Crackle(Arcs, 14, 8, 0, HitFlashLumens);
            }
            else if (damaged && Time.time >= nextCrackle)
            {
                // Critical crackles repeat every 0.12–0.5 seconds, lighter wounds every 1.2–3.5
                // seconds.
                nextCrackle = Time.time + (critical
                    ? Random.Range(CrackleGapMin, CrackleGapMax)
                    : Random.Range(OddCrackleMin, OddCrackleMax));
                if (critical)
                {
                    // The integer ranges exclude their upper bound: 1–2 arcs, 4–8 sparks and 2–4
                    // embers.
                    Crackle(Random.Range(1, Arcs), Random.Range(4, 9), Random.Range(2, 5), 0, FlashLumens);
                }
                else
                {
                    // One arc, 2–4 sparks and 1–2 embers with a dimmer 300-lumen flash.
                    Crackle(1, Random.Range(2, 5), Random.Range(1, 3), 0, 300f);
                }
            }

            // The flag is consumed only after the rig exists, so each strike starts one discharge.
            if (zapStart) StartZap();
            zapStart = false;
            TickArcs();
            TickZap();

            // Decremented after any crackle this tick, so the first frame of a flash is already
            // below peak; at 60 fps it runs at about 83%.
            flash = Mathf.Max(0f, flash - Time.deltaTime);
            if (light)
            {
                // The discharge glow falls from full to a quarter over ZapSeconds and flickers
                // between 45% and 100%. Halfway through, 2500 × 0.625 gives 1562.5 lumens before
                // flicker.
                float glow = zapLeft > 0f
                    ? ZapLumens * (0.25f + 0.75f * zapLeft / ZapSeconds) * Random.Range(0.45f, 1f) : 0f;
                float fill = flash > 0f
                    ? flashLumens * (flash / FlashSeconds) * Random.Range(0.6f, 1f) : 0f;
                // The light shows the brighter of the discharge glow and the crackle flash, and is
                // disabled when both are zero.
                light.enabled = glow > 0f || fill > 0f;
                if (hdLight && light.enabled)
                {
                    hdLight.SetIntensity(Mathf.Max(glow, fill), LightUnit.Lumen);
                    hdLight.SetRange(glow > 0f ? ZapRange : OddCrackleMax);
                }
            }
        }

        /// <summary>
        /// Restarts the countdown and forces a reshape on the next TickZap. Integer division gives
        /// 70/4 = 17 sparks and 30/4 = 7 embers per point, so 68 sparks and 28 embers in total.
        /// </summary>
        private void StartZap()
        {
            zapLeft = ZapSeconds;
            nextZapShape = 0f;
            // Sparks and embers burst together at four points on the hull.
            for (int i = 0; i < 4; i++)
            {
                ParticleSystem.EmitParams spark = new ParticleSystem.EmitParams
                {
                    position = holder.transform.TransformPoint(OnSkin()),
                    applyShapeToPosition = true,
                };
                electric.Emit(spark, ZapSparks / 4);
                embers.Emit(spark, ZapEmbers / 4);
            }
        }

        // Flickers the discharge bolts: fewer stay lit as the discharge fades,
        // and their shapes re-roll at short intervals.
        private void TickZap()
        {
            if (zapLeft <= 0f) return;
            zapLeft -= Time.deltaTime;
            // Fade runs from 1 down to 0 as the discharge ends.
            float fade = Mathf.Clamp01(zapLeft / ZapSeconds);
            bool shape = Time.time >= nextZapShape;
            // Bolt shapes re-roll about every 0.03 seconds; widths and visibility flicker every
            // frame.
            if (shape) nextZapShape = Time.time + ZapWidth;
            // For example: 7 bolts at full strength, ceil(4.55) = 5 at half, and still 3 near the
            // end. When time runs out this frame the count is 0, so every bolt is hidden before
            // the early return takes over.
            int live = zapLeft > 0f ? Mathf.CeilToInt(ZapArcs * (0.3f + 0.7f * fade)) : 0;
            // ~10% of branches are dropped on a frame.
            const float Break = 0.9f;
            for (int i = 0; i < ZapArcs; i++)
            {
                LineRenderer arc = zapArcs[i];
                if (!arc) continue;
                bool on = i < live && Random.value < Break;
                arc.enabled = on;
                if (!on) continue;
                if (shape)
                {
                    // A re-roll draws a fresh bolt 60% of the time; otherwise it re-wiggles the
                    // bolt between its current endpoints.
                    if (Random.value < ZapReach) Bolt(arc);
                    else Shape(arc, arc.GetPosition(0), arc.GetPosition(arc.positionCount - 1), 0.05f, 0.04f);
                }
                arc.widthMultiplier = ZapWidth * (0.45f + 0.55f * fade) * Random.Range(0.6f, 1.2f);
            }

            // Stray sparks off the hull while the discharge lasts.
            if (Random.value < 0.5f + 0.5f * fade)
            {
                // The chance of stray sparks falls from 100% to 50% as the discharge fades.
                electric.Emit(new ParticleSystem.EmitParams
                {
                    position = holder.transform.TransformPoint(OnSkin()),
                    applyShapeToPosition = true,
                }, 2);
            }
        }

        // Mostly a bolt reaching outward from a hull point; otherwise an arc
        // between two hull points.
        private static void Bolt(LineRenderer arc)
        {
            Vector3 on = OnSkin();
            // This is the centre of the OnSkin ellipsoid, so subtracting it points outward from
            // the hull.
            Vector3 detail = new Vector3(0f, ZapWidth, 0f);
            if (Random.value < ZapReach)
            {
                // The outward direction is bent by a random offset up to ZapReach, then
                // renormalised, so bolts fan out roughly away from the hull.
                Vector3 heading = (on - detail);
                heading = heading.normalized + Random.insideUnitSphere * ZapReach;
                Vector3 end = heading.normalized;
                Shape(arc, on, on + end * Random.Range(0.25f, ZapReach), 0.05f, 0.04f);
                return;
            }
            // Two independent hull points, with a higher lift of 0.15–0.3 so the arc loops over
            // the casing.
            Shape(arc, on, OnSkin(), 0.05f, Random.Range(0.15f, 0.3f));
        }

        /// <summary>
        /// Random point on an ellipsoid with half-axes 0.38, 0.28 and 0.4, centred ZapWidth above
        /// the holder origin; this is the discharge shell.
        /// </summary>
        private static Vector3 OnSkin()
        {
            Vector3 direction = Random.onUnitSphere;
            return new Vector3(direction.x * 0.38f,
                ZapWidth + direction.y * 0.28f, direction.z * 0.4f);
        }

        // One crackle: sparks and embers scatter from a point on the hull
        // (or the snapped stub), a few short arcs form, and the light flashes.
        private void Crackle(int arcCount, int sparkCount, int emberCount, int puff, float lumens)
        {
            // Once the rotor is snapped, half of all crackles burst from the stub.
            Vector3 at = snapped && Random.value < 0.5f ? stubPoint : RandomOnHull();
            ParticleSystem.EmitParams burst = new ParticleSystem.EmitParams
            {
                position = holder.transform.TransformPoint(at),
                applyShapeToPosition = true,
            };
            electric.Emit(burst, sparkCount);
            embers.Emit(burst, emberCount);
            if (puff > 0) smoke.Emit(puff);
            // Only free slots are used, so a crackle during busy arcs draws fewer lines or none at
            // all. The first slot's arc starts at the burst point.
            for (int i = 0, drawn = 0; i < Arcs && drawn < arcCount; i++)
            {
                if (arcLife[i] > 0f) continue;
                arcLife[i] = Random.Range(0.06f, 0.2f);
                Shape(arcs[i], i == 0 ? at : RandomOnHull(), RandomOnHull(), 0.025f, 0.04f);
                arcs[i].enabled = true;
                drawn++;
            }
            flash = FlashSeconds;
            // Each crackle restarts the flash, replacing any flash still running with this one's
            // brightness.
            flashLumens = lumens;
        }

        /// <summary>
        /// Random point on a small flattened ellipsoid (0.15 wide, 0.05 high, centred 0.05 up)
        /// hugging the casing, used for crackle bursts and arcs.
        /// </summary>
        private static Vector3 RandomOnHull()
        {
            Vector3 direction = Random.onUnitSphere;
            return new Vector3(direction.x * 0.15f, 0.05f + direction.y * 0.05f, direction.z * 0.15f);
        }

        // A bent arc from a to b through a lifted midpoint; only the interior
        // points are jittered, the endpoints stay in place.
        private static void Shape(LineRenderer arc, Vector3 a, Vector3 b, float jitter = 0.025f, float lift = 0.04f)
        {
            // Needs at least two positions, since t divides by count minus one.
            int last = arc.positionCount;
            Vector3 bend = (a + b) * 0.5f;
            bend.y += lift;
            for (int i = 0; i < last; i++)
            {
                float t = (float)i / (last - 1);
                // A quadratic Bézier through the lifted midpoint. With seven points, point 3 is t
                // = 0.5, which sits only half the lift above the straight midpoint.
                Vector3 point = Vector3.Lerp(Vector3.Lerp(a, bend, t), Vector3.Lerp(bend, b, t), t);
                if (i > 0 && i < last - 1) point += Random.insideUnitSphere * jitter;
                arc.SetPosition(i, point);
            }
        }

        /// <summary>
        /// Ages the crackle arcs, re-wiggles their middles about every 0.035 seconds while keeping
        /// their endpoints, and hides each one on the tick after its life runs out.
        /// </summary>
        private void TickArcs()
        {
            bool shape = Time.time >= nextArcShape;
            if (shape) nextArcShape = Time.time + 0.035f;
            for (int i = 0; i < Arcs; i++)
            {
                LineRenderer arc = arcs[i];
                if (!arc) continue;
                if (arcLife[i] <= 0f)
                {
                    if (arc.enabled) arc.enabled = false;
                    continue;
                }
                arcLife[i] -= Time.deltaTime;
                if (shape) Shape(arc, arc.GetPosition(0), arc.GetPosition(arc.positionCount - 1), 0.025f, 0.04f);
                // Width jitters every frame between 0.005 and 0.012, which makes the arcs flicker.
                arc.widthMultiplier = Random.Range(0.005f, 0.012f);
            }
        }
    }
}
