/*
 * Spawns a short-lived explosion cloud made of sphere puffs that grow, drift and shrink on fixed
 * timetables. Create finds the ground height below the blast. When SmokePlume.Create returns true,
 * nothing more is built. Otherwise Create makes a new object whose Build call lays out every puff
 * from a position-seeded random source. Update then animates each puff from the shared birth time
 * and darkens the shared fire material. After Lifetime seconds it destroys the materials and the
 * object, which takes its child puffs with it. Indoor blasts get a smaller nucleus and fewer
 * ground puffs, with no stalk or cap.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UtilityDrone;

internal sealed class MushroomCloud : MonoBehaviour
{
    internal static void Create(Vector3 position, bool inside)
    {
        var ground = Ground(position);
        if (SmokePlume.Create(position, ground, inside))
        {
            return;
        }

        new GameObject("Self-destruct cloud") { transform = { position = position } }.AddComponent<MushroomCloud>().Build(position, ground, inside);
    }

    private static float Ground(Vector3 position)
    {
        var round = StartOfRound.Instance;
        // Without a round instance the mask ~4 covers every layer except layer 2.
        var mask = round ? round.collidersAndRoomMask : ~4;
        // Casts from half a unit above the blast, straight down, for up to 80 units; a miss puts
        // the ground one unit below the blast.
        return Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out var hit, 80, mask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : position.y - 1;
    }

    /// <summary>
    /// Animation record for one sphere. Start is the delay in seconds after birth and Grow is the
    /// growth length. FadeStart and FadeEnd are absolute seconds since birth, not offsets from
    /// Start.
    /// </summary>
    private sealed class Puff
    {
        internal Transform Part = null!;
        internal Vector3 From;
        internal Vector3 To;
        internal float Size;
        internal float Start;
        internal float Grow;
        internal float FadeStart;
        internal float FadeEnd;
    }

    private void Build(Vector3 position, float ground, bool inside)
    {
        born = Time.time;

        var epicenter = new Vector3(position.x, ground, position.z);
        // Seeding from the rounded position makes the layout repeatable for the same spot; for x 1
        // and z 2 the seed is 13 + 14 = 27.
        var random = new System.Random(Mathf.RoundToInt((position.x * 13) + (position.z * 7)));
        // Both shaders are required, and a missing one throws out of Build.
        var hdrp = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");

        // Uniform float in [low, high) drawn from the seeded source, so the order of draws fixes
        // the layout.
        float Range(float low, float high) => low + ((float)random.NextDouble() * (high - low));

        // Each smoke material is registered in materials so that Update can destroy it along with
        // the cloud.
        Material Smoke(Color color)
        {
            var material = new Material(hdrp);
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Smoothness", 0);
            materials.Add(material);
            return material;
        }

        var darkest = Smoke(new Color(0.2f, 0.18f, 0.16f));
        var dark = Smoke(new Color(0.36f, 0.32f, 0.27f));
        var light = Smoke(new Color(0.5f, 0.46f, 0.41f));
        // Kept in a field because Update recolours it over time; the nucleus and the luminous core
        // share it.
        fire = new Material(Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader."));
        fire.SetColor("_UnlitColor", new Color(1, 0.45f, 0.08f) * 8);
        materials.Add(fire);

        // Fast upward combustion gas: the nucleus must visibly continue into the stalk.
        Add(
            fire,
            epicenter + (Vector3.up * 3),
            epicenter + (Vector3.up * 6),
            inside ? 12 : 20,
            0,
            0.35f,
            0.9f,
            2.2f
        );

        if (!inside)
        {
            // Eight stalk puffs rise from 2 units up to heights spaced evenly from 3 (index 0) to
            // 34 (index 7, equal to StemHeight), starting 0.08 s apart. The lowest three use the
            // darkest colour. All finish fading at 10 s, the CapRise value reused as a time.
            for (var index = 0; index < 8; index++)
            {
                var body = 3 + (index * 31f / 7);
                var sway = new Vector3(Range(-1, 1), 0, Range(-1, 1));
                Add(
                    index < 3 ? darkest : dark,
                    epicenter + sway + (Vector3.up * 2),
                    epicenter + sway + (Vector3.up * body),
                    Range(7f, 9.5f) - (index * 0.3f),
                    index * 0.08f,
                    2.4f,
                    6.5f,
                    CapRise
                );
            }

            var capCentre = epicenter + (Vector3.up * StemHeight);
            // Ten cap puffs sit on a ring of radius 9, one every 36 degrees. Each starts at 40% of
            // the ring radius and spreads outward while lifting by CapRise.
            for (var index = 0; index < 10; index++)
            {
                var angle = index * Mathf.PI * 2 / 10;
                var spoke = new Vector3(Mathf.Cos(angle) * 9, Range(-1, 1), Mathf.Sin(angle) * 9);
                Add(
                    index % 2 == 0 ? dark : light,
                    capCentre + (spoke * 0.4f),
                    capCentre + spoke + (Vector3.up * CapRise),
                    Range(Lifetime, 13.5f),
                    0.4f,
                    2.8f,
                    7,
                    10.8f // the cap leaves before the 11 s lifetime expires
                );
            }

            // Four lighter puffs drift from the cap centre, scattered within 4 units sideways, up
            // to 5 units plus CapRise higher, and fade out at Lifetime.
            for (var index = 0; index < 4; index++)
            {
                var root = new Vector3(Range(-4, 4), 5, Range(-4, 4));
                Add(light, capCentre, capCentre + root + (Vector3.up * CapRise), Range(12, 14), 0.5f, 3, 7, Lifetime);
            }

            // A brief luminous core remains visible through the cap's underside.
            Add(fire, capCentre, capCentre + (Vector3.up * 7), 14, 0.3f, 1.5f, 1.8f, 4.5f);
        }

        var puffCount = inside ? 24 : 40;
        for (var index = 0; index < puffCount; index++)
        {
            var angle = Range(0, Mathf.PI * 2);
            // The square root of a uniform draw spreads ground puffs evenly by area between radius
            // 6 and 50, instead of crowding them near the centre.
            var radius = Mathf.Lerp(6, 50, Mathf.Sqrt((float)random.NextDouble()));
            var target = epicenter + new Vector3(Mathf.Cos(angle) * radius, 1, Mathf.Sin(angle) * radius);
            // Each ground puff waits for the shock front moving at ShockSpeed; at radius 30 it
            // starts at 0.5 s, at radius 50 at about 0.83 s. It begins 3 units inward and swells
            // outward while rising 1 to 3 units.
            var arrival = radius / ShockSpeed;
            Add(
                index % 3 == 0 ? light : dark,
                target - (new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 3),
                target + (Vector3.up * Range(1, 3)),
                Range(4, 8),
                arrival,
                0.7f,
                Range(5.5f, 7),
                Range(8.5f, 10)
            );
        }
    }

    private void Add(
        Material material,
        Vector3 from,
        Vector3 to,
        float size,
        float start,
        float grow,
        float fadeStart,
        float fadeEnd)
    {
        // The collider is destroyed so puffs do not collide. Scale starts at zero, so the sphere
        // stays invisible until Update reaches its Start time.
        var part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(part.GetComponent<Collider>());
        part.name = "Self-destruct cloud puff";
        // Parenting keeps the world position and ties the puff's lifetime to the cloud object.
        part.transform.SetParent(transform, true);
        part.transform.position = from;
        part.transform.localScale = Vector3.zero;
        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        puffs.Add(
            new Puff
            {
                Part = part.transform,
                From = from,
                To = to,
                Size = size,
                Start = start,
                Grow = grow,
                FadeStart = fadeStart,
                FadeEnd = fadeEnd,
            }
        );
    }

    /// <summary>
    /// Lifetime is the whole cloud's life in seconds; ShockSpeed is in units per second for the
    /// ground puffs' arrival.
    /// </summary>
    internal const float Lifetime = 11;
    internal const float StemHeight = 34;
    internal const float CapRise = 10;
    internal const float ShockSpeed = 60;

    private void Update()
    {
        var age = Time.time - born;
        // Child puffs are destroyed with the object, but materials created with new Material are
        // separate objects, so they are destroyed explicitly.
        if (age >= Lifetime)
        {
            foreach (var material in materials)
            {
                if (material)
                {
                    Destroy(material);
                }
            }

            Destroy(gameObject);
            return;
        }

        foreach (var puff in puffs)
        {
            var local = age - puff.Start;
            if (local < 0)
            {
                // Puffs that have not started keep the zero scale they got in Add.
                continue;
            }

            // Ease-out cubic growth: halfway through Grow gives 1 - 0.5^3 = 0.875. The 0.01 floor
            // avoids division by zero.
            var origin = 1 - Mathf.Pow(1 - Mathf.Clamp01(local / Math.Max(0.01f, puff.Grow)), 3);
            // Fade runs from FadeStart to FadeEnd on the cloud's age. Squaring it in the scale
            // keeps puffs large early in the fade; fade 0.5 still leaves 75% size.
            var fade = Mathf.Clamp01((age - puff.FadeStart) / Math.Max(0.01f, puff.FadeEnd - puff.FadeStart));
            puff.Part.position = Vector3.LerpUnclamped(puff.From, puff.To, origin);
            puff.Part.localScale = Vector3.one * (puff.Size * origin * (1 - (fade * fade)));
        }

        // The fire cools over the first 2.5 s, from bright orange at 8x intensity to dull red.
        if (fire)
        {
            fire.SetColor("_UnlitColor", Color.Lerp(new Color(1, 0.45f, 0.08f) * 8, new Color(0.35f, 0.08f, 0.02f), Mathf.Clamp01(age / 2.5f)));
        }
    }

    private readonly List<Puff> puffs = new();
    private readonly List<Material> materials = new();
    private Material? fire;
    private float born;
}
