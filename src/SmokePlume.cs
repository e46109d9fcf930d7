/*
 * Builds two explosion effects at run time from one particle system taken out of the round's
 * explosion prefab and cached in static state. Create and Pop each make a host object, clone
 * several emitters under it with Emitter, shape each one with the small setters below, play them
 * all and schedule the host's destruction. Emitter clears all bursts, Burst appends to that list,
 * and Rate changes behaviour when a burst already exists, so the order of calls per emitter
 * matters. If any step throws, the half-built host is destroyed, the error is reported and false
 * is returned.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UtilityDrone;

/// <summary>
/// Builds explosion smoke from the game's own blast particle system: its
/// renderer and material are reused, its children and extra components are
/// removed, and every module is set explicitly rather than left at the
/// source's values.
/// </summary>
internal static class SmokePlume
{
    /// <summary>How long the self-destruct smoke stays in the scene.</summary>
    internal const float Lifetime = 14f;

    /// <summary>
    /// Cached result. It may stay null after the search when no candidate qualifies; callers then
    /// get null on every call.
    /// </summary>
    private static ParticleSystem template;
    private static bool searched;

    internal const float StemHeight = 36f;

    /// <summary>
    /// The game's blast smoke system, found once the round has an explosion prefab.
    /// </summary>
    internal static ParticleSystem Template()
    {
        // searched is set only after the prefab is found, so calls made before a round has an
        // explosion prefab return null and search again later.
        if (searched) return template;
        var start = StartOfRound.Instance;
        if (!start || !start.explosionPrefab) return null;
        searched = true;

        // The fireball and the shockwave are blast systems too; prefer the
        // one named smoke, else the longest-lived.
        var systems = start.explosionPrefab
            .GetComponentsInChildren<ParticleSystem>(true)
            .Where(system =>
            {
                // Only systems with a renderer and a material qualify; the log line below reads
                // sharedMaterial.shader and depends on this filter.
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                return renderer != null && renderer.sharedMaterial;
            })
            .ToArray();
        // A name containing "smoke" in any case wins; otherwise the highest startLifetime maximum
        // wins, e.g. 1.2 against 4 picks the 4. An empty array gives null.
        var chosen = systems
            .FirstOrDefault(system => system.name.IndexOf("smoke",
                StringComparison.OrdinalIgnoreCase) >= 0)
            ?? systems.OrderByDescending(system => system.main.startLifetime.constantMax).FirstOrDefault();

        template = chosen;
        Plugin.Instance.Info("Explosion smoke: " + string.Join(", ", systems.Select(system =>
            system.name + " (" + system.GetComponent<ParticleSystemRenderer>().sharedMaterial.shader.name + ")"))
            + "; using " + (template ? template.name : "none"));
        return template;
    }

    /// <summary>
    /// The self-destruct blast: a fireball, a ground surge, a shockwave and
    /// lingering dust, and outdoors a stem under a cap with a glowing underside.
    /// </summary>
    internal static bool Create(Vector3 position, float ground, bool inside)
    {
        var source = Template();
        if (!source) return false;

        // Created before the try so the catch can destroy whatever was built.
        var host = new GameObject("Self-destruct smoke");
        host.transform.position = position;
        try
        {
            // Emitters are placed on the ground height under the blast point, not at the point
            // itself.
            var floor = new Vector3(position.x, ground, position.z);
            var orange = new Color(1f, 0.55f, 0.15f);
            var dark = new Color(0.24f, 0.21f, 0.19f);
            var dust = new Color(0.5f, 0.45f, 0.38f);
            var light = new Color(0.72f, 0.68f, 0.62f);

            var fireball = Emitter(source, host.transform, "Fireball", floor + Vector3.up * 3f);
            Shape(fireball, ParticleSystemShapeType.Sphere, 3f, Vector3.zero);
            // Indoors every particle count and start size is lower than outdoors.
            Burst(fireball, 0f, inside ? 40 : 70);
            Main(fireball, 1.4f, 2.6f, inside ? 6f : 9f, inside ? 11f : 16f, 10f, 22f, orange, new Color(1f, 0.8f, 0.4f));
            Fade(fireball, orange, dark, 1.8f);
            Drag(fireball, 2f);

            var surge = Emitter(source, host.transform, "Ground surge", floor + Vector3.up * 1f);
            // Turning the circle 90 degrees about X makes it lie flat, so the surge spreads along
            // the floor.
            Shape(surge, ParticleSystemShapeType.Circle, 3f, new Vector3(90f, 0f, 0f));
            Burst(surge, 0.05f, inside ? 80 : 140);
            Main(surge, 6f, 8f, 7f, 12f, 22f, 27f, dust, light);
            Fade(surge, dust, dust, 1.8f);
            Drag(surge, 0.5f);

            var wave = Emitter(source, host.transform, "Shockwave", floor + Vector3.up * 0.6f);
            Shape(wave, ParticleSystemShapeType.Circle, 2f, new Vector3(90f, 0f, 0f));
            Burst(wave, 0f, 110);
            // Very fast start speeds, 72 to 80, which the drag below brakes into an expanding
            // ring.
            Main(wave, 1.2f, 1.8f, 3f, 5f, 72f, 80f, light, Color.white);
            Fade(wave, Color.white, light, 2.2f);
            Drag(wave, 1.1f);

            var lingering = Emitter(source, host.transform, "Lingering dust", floor + Vector3.up * 1.5f);
            // A 50-unit radius spreads the dust over a wide area around the blast.
            Shape(lingering, ParticleSystemShapeType.Circle, 50f, new Vector3(90f, 0f, 0f));
            // This emitter has no bursts, so Rate sets a continuous stream: a 0.8 s start delay, a
            // 2.2 s duration and 28 per second outdoors, about 62 particles in all.
            Rate(lingering, 0.8f, 3f, inside ? 15f : 28f);
            Main(lingering, 5f, 7f, 6f, 11f, 0f, 1f, dust, light);
            Fade(lingering, light, dust, 1.5f);

            if (!inside)
            {
                var stem = Emitter(source, host.transform, "Stem", floor);
                // A cone rotated -90 about X points up, and its 4-degree angle keeps the column
                // narrow.
                Shape(stem, ParticleSystemShapeType.Cone, 3.5f, new Vector3(-90f, 0f, 0f), 4f);
                // No bursts here either, so the stem streams 45 per second from the start for 2.8
                // s.
                Rate(stem, 0f, 2.8f, 45f);
                Main(stem, 7f, 9f, 9f, Lifetime, 10f, 13f, dark, dust);
                Fade(stem, orange, dark, 1.6f);
                Drag(stem, 0.3f);
                Billow(stem);

                var top = floor + Vector3.up * StemHeight;
                var cap = Emitter(source, host.transform, "Cap", top);
                // The Y scale of 0.45 flattens the sphere into a wide cap.
                Shape(cap, ParticleSystemShapeType.Sphere, 9f, Vector3.zero, 25f, new Vector3(1f, 0.45f, 1f));
                Burst(cap, 0.45f, 70);
                // The cap already has a burst, so this adds a second burst at 0.6 s of round(30 ×
                // 1.8) = 54 particles instead of a stream. Start delay and duration stay at
                // Emitter's 0 and 3.
                Rate(cap, 0.6f, 2.4f, 30f);
                Main(cap, 8f, 10f, 16f, 25f, 2f, 4f, dust, light);
                Fade(cap, orange, dust, 1.5f);
                Drag(cap, 0.4f);
                Rise(cap, 1.6f);
                Billow(cap);

                // Placed 3 units below the cap so the glow shows on its underside.
                var glow = Emitter(source, host.transform, "Cap glow", top + Vector3.down * 3f);
                Shape(glow, ParticleSystemShapeType.Sphere, 6f, Vector3.zero, 25f, new Vector3(1f, 0.4f, 1f));
                Burst(glow, 0.4f, 30);
                Main(glow, 2f, 3f, Lifetime, 20f, 1f, 3f, orange, new Color(1f, 0.7f, 0.3f));
                Fade(glow, orange, dark, 1.2f);
                Rise(glow, 1.6f);
            }

            // Each system is played on its own, so withChildren is false. Emitter stops every
            // clone and turns off play on awake, so nothing emits before this loop.
            foreach (var system in host.GetComponentsInChildren<ParticleSystem>()) system.Play(false);
            // The host and all its emitters are removed together after Lifetime seconds.
            Object.Destroy(host, Lifetime);
            return true;
        }
        catch (Exception e)
        {
            // Removes the partly built effect so no stray emitters stay in the scene.
            Object.Destroy(host);
            Plugin.Instance.Report("Self-destruct smoke failed", e);
            return false;
        }
    }

    /// <summary>
    /// How long the wreck smoke host lives before it is destroyed.
    /// </summary>
    internal const float PopLifetime = 7f;

    /// <summary>
    /// A small blast where a drone is wrecked: a fireball, a shockwave ring and
    /// a dark billow that rises more slowly indoors.
    /// </summary>
    internal static bool Pop(Vector3 position, bool inside)
    {
        var source = Template();
        if (!source) return false;

        var host = new GameObject("Drone wreck smoke");
        host.transform.position = position;
        try
        {
            var orange = new Color(1f, 0.55f, 0.15f);
            var dark = new Color(0.14f, 0.13f, 0.12f);
            var grey = new Color(0.32f, 0.3f, 0.28f);
            var light = new Color(0.72f, 0.68f, 0.62f);

            // The prefix gives these children names that differ from the self-destruct ones.
            var flash = Emitter(source, host.transform, "Fireball", position, "Drone wreck ");
            Shape(flash, ParticleSystemShapeType.Sphere, 0.3f, Vector3.zero);
            Burst(flash, 0f, 18);
            Main(flash, 0.5f, 0.9f, 0.9f, 1.6f, 2f, 4f, orange, new Color(1f, 0.8f, 0.4f));
            Fade(flash, orange, dark, 1.8f);
            Drag(flash, 3f);

            var wave = Emitter(source, host.transform, "Shockwave", position, "Drone wreck ");
            Shape(wave, ParticleSystemShapeType.Circle, 0.3f, new Vector3(90f, 0f, 0f));
            Burst(wave, 0f, 60);
            Main(wave, 0.45f, 0.6f, 0.5f, 0.8f, 13f, 14.5f, light, Color.white);
            Fade(wave, Color.white, light, 2f);
            Drag(wave, 1.5f);

            var smoke = Emitter(source, host.transform, "Billow", position, "Drone wreck ");
            Shape(smoke, ParticleSystemShapeType.Sphere, 0.4f, Vector3.zero);
            Burst(smoke, 0f, 26);
            // Three bursts at 0, 0.25 and 0.5 s, 26 + 12 + 14 = 52 particles, make the billow
            // swell in pulses.
            Burst(smoke, 0.25f, 12);
            Burst(smoke, 0.5f, 14);
            Main(smoke, 3f, 4.5f, 1.4f, 2.6f, 0.6f, 1.8f,
                new Color(dark.r, dark.g, dark.b, 0.55f), new Color(grey.r, grey.g, grey.b, 0.45f));
            Fade(smoke, orange, dark, 1.3f);
            Drag(smoke, 1.2f);
            Rise(smoke, inside ? 0.5f : 0.9f);
            Billow(smoke);
            // Billow set noise strength to 0.8; this must run after it to lower the strength to
            // 0.3.
            var noise = smoke.noise;
            noise.strength = 0.3f;

            foreach (var system in host.GetComponentsInChildren<ParticleSystem>()) system.Play(false);
            Object.Destroy(host, PopLifetime);
            return true;
        }
        catch (Exception e)
        {
            Object.Destroy(host);
            Plugin.Instance.Report("Drone wreck smoke failed", e);
            return false;
        }
    }

    /// <summary>
    /// A copy of the source system without its children or extra components,
    /// lights switched off, and every module reset to a known state.
    /// </summary>
    internal static ParticleSystem Emitter(ParticleSystem source, Transform parent, string name, Vector3 position,
        string prefix = "Self-destruct ")
    {
        // The whole source object, with its children and components, is copied at the given
        // position under the host.
        var child = Object.Instantiate(source.gameObject, position, Quaternion.identity, parent);
        child.name = prefix + name;

        // Gathered up front: destroying while walking the tree would disturb
        // the live enumerator.
        var bands = new System.Collections.Generic.List<GameObject>();
        // The foreach fills the list without destroying anything; the loop that follows does the
        // removal.
        foreach (Transform band in child.transform)
            bands.Add(band.gameObject);
        foreach (var band in bands)
            Object.Destroy(band);

        foreach (var component in child.GetComponents<Component>())
        {
            // Only the transform, the particle system and its renderer survive. A light is
            // switched off rather than removed, and its HD light data is kept alongside it.
            if (component is Transform or ParticleSystem or ParticleSystemRenderer) continue;
            if (component is Light light) light.enabled = false;
            else if (component is UnityEngine.Rendering.HighDefinition.HDAdditionalLightData) { } // required by the light, so it stays
            else Object.Destroy(component);
        }

        // The prefab's scale is discarded so the radius and size values set later mean the same on
        // every emitter.
        child.transform.localScale = Vector3.one;
        child.SetActive(true);

        var system = child.GetComponent<ParticleSystem>();
        // Stopped here so the caller's Play call starts all emitters together.
        system.Stop(false);

        var main = system.main;
        // No stop action and no looping: the clone does not remove itself, and the host's timed
        // destroy ends it.
        main.stopAction = ParticleSystemStopAction.None;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 3f;
        main.startDelay = 0f;
        // World simulation space keeps emitted particles where they were spawned, whatever the
        // emitter does afterwards.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.maxParticles = 400;
        main.gravityModifier = 0f;
        main.startSize3D = false;
        main.startRotation3D = false;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 0f;
        // Empty bursts make the Burst and Rate setters start from a known state.
        emission.SetBursts(Array.Empty<ParticleSystem.Burst>());

        var subEmitters = system.subEmitters;
        subEmitters.enabled = false;
        var collision = system.collision;
        collision.enabled = false;
        var trails = system.trails;
        trails.enabled = false;
        var lights = system.lights;
        lights.enabled = false;

        var force = system.forceOverLifetime;
        force.enabled = false;
        var velocity = system.velocityOverLifetime;
        velocity.enabled = false;
        var inherit = system.inheritVelocity;
        inherit.enabled = false;
        var noise = system.noise;
        noise.enabled = false;
        var limit = system.limitVelocityOverLifetime;
        limit.enabled = false;
        var size = system.sizeOverLifetime;
        size.enabled = true;
        // Particles grow from 0.45 of their start size, reach full size at 30% of their life and
        // end at 1.6 times.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.6f)));

        var renderer = child.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.minParticleSize = 0f;
        // A high cap, so large particles close to the camera are not shrunk on screen.
        renderer.maxParticleSize = 50f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return system;
    }

    internal static void Shape(ParticleSystem system, ParticleSystemShapeType type, float radius, Vector3 rotation,
        float angle = 25f, Vector3? scale = null)
    {
        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = type;
        shape.radius = radius;
        shape.radiusThickness = 1f;
        shape.angle = angle;
        shape.arc = 360f;
        shape.rotation = rotation;
        shape.position = Vector3.zero;
        shape.scale = scale ?? Vector3.one;
    }

    private static void Burst(ParticleSystem system, float time, int count)
    {
        var emission = system.emission;
        // The array is one slot longer than the current bursts; GetBursts fills the existing ones
        // and the new burst takes the last slot.
        var bursts = new ParticleSystem.Burst[emission.burstCount + 1];
        emission.GetBursts(bursts);
        bursts[bursts.Length - 1] = new ParticleSystem.Burst(time, (short)count);
        emission.SetBursts(bursts);
    }

    /// <summary>
    /// Spread over time: rate over time on its own, a single burst of the same
    /// total where bursts are already in use.
    /// </summary>
    private static void Rate(ParticleSystem system, float from, float until, float perSecond)
    {
        var main = system.main;
        // With no bursts, the delay and duration decide when the stream runs. Duration is at least
        // 0.1 s even when until is not after from.
        if (system.emission.burstCount == 0)
        {
            main.startDelay = from;
            main.duration = Math.Max(0.1f, until - from);
        }
        var emission = system.emission;
        if (system.emission.burstCount == 0)
        {
            emission.rateOverTime = perSecond;
            return;
        }
        // With bursts in use, the same total is fired at once at from, e.g. 30 per second over 1.8
        // s gives 54 particles.
        Burst(system, from, Mathf.RoundToInt(perSecond * (until - from)));
    }

    internal static void Main(ParticleSystem system, float lifeLow, float lifeHigh, float sizeLow, float sizeHigh, float speedLow,
        float speedHigh, Color a, Color b)
    {
        var main = system.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeLow, lifeHigh);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeLow, sizeHigh);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speedLow, speedHigh);
        // Each particle starts with a random colour between a and b.
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
    }

    internal static void Fade(ParticleSystem system, Color from, Color to, float strength)
    {
        var color = system.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.Lerp(Color.white, from, 0.5f) * Mathf.Min(strength, 1.5f), 0f),
                new GradientColorKey(Color.white, 0.35f),
                new GradientColorKey(Color.Lerp(Color.white, to, 0.3f), 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.06f),
                new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f),
            });
        color.color = new ParticleSystem.MinMaxGradient(gradient);
    }

    /// <summary>Air resistance, through the velocity limit module's drag.</summary>
    internal static void Drag(ParticleSystem system, float drag)
    {
        var limit = system.limitVelocityOverLifetime;
        limit.enabled = true;
        // A limit of 1000 is high enough that only the drag slows particles.
        limit.limit = 1000f;
        limit.drag = drag;
        limit.multiplyDragByParticleSize = false;
        limit.multiplyDragByParticleVelocity = false;
    }

    internal static void Rise(ParticleSystem system, float speed)
    {
        var velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        // The rise is in world space, so the cloned emitter's rotation cannot tilt it.
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = 0f;
        velocity.y = speed;
        velocity.z = 0f;
    }

    internal static void Billow(ParticleSystem system)
    {
        var noise = system.noise;
        noise.enabled = true;
        noise.strength = 0.8f;
        noise.frequency = 0.25f;
        noise.scrollSpeed = 0.2f;
    }
}
