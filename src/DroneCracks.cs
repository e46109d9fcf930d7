using System;
using System.Collections.Generic;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>
    /// The pilot's view of a destroyed drone: hairline cracks run out over
    /// the screen from two points of impact. The pattern is one
    /// CPU-rasterised texture — jittered radial rays from each impact, ring
    /// traces between them, and a spreading blot of darkness — so the cost
    /// is one rasterisation at first use and one fullscreen draw each frame.
    /// </summary>
    internal static class DroneCracks
    {
        /// <summary>Texture size in pixels, at the screen's own 16:9.</summary>
        private const int Width = 1280;

        /// <summary>Texture height in pixels.</summary>
        private const int Height = 720;

        /// <summary>Seconds the overlay fades in and out.</summary>
        internal const float FadeSeconds = 0.35f;

        /// <summary>The built texture; built on first use and kept.</summary>
        private static Texture2D texture;

        /// <summary>How far the overlay currently is: 0 clear, 1 fully cracked.</summary>
        private static float shown;

        /// <summary>When the overlay last drew, to fade off real time.</summary>
        private static float lastTime = -1.0f;

        /// <summary>Per-pixel crack brightness for the whole screen.</summary>
        private static float[] light;

        /// <summary>Per-pixel darkness under the cracks, so they read on light
        /// scenery as well as dark.</summary>
        private static float[] dark;

        /// <summary>Resets the fade instantly.</summary>
        internal static void Clear()
        {
            shown = 0.0f;
            lastTime = -1.0f;
        }

        /// <summary>
        /// Draws the fading cracked-lens overlay; call it from OnGUI.
        /// </summary>
        /// <param name="cracked">Whether the drone the pilot controls is dead.</param>
        internal static void Draw(bool cracked)
        {
            var now = Time.unscaledTime;
            // The first draw after Clear uses a zero step. Longer gaps are clamped to 0.1 s, so
            // after a stall the fade moves at most 0.1 / 0.35 ≈ 0.29. OnGUI runs several events a
            // frame; events after the first in a frame see no elapsed time, so the fade is not
            // advanced twice.
            var delta = lastTime < 0.0f ? 0.0f : Mathf.Clamp(now - lastTime, 0.0f, 0.1f);
            lastTime = now;
            // A full fade takes 0.35 s in either direction.
            shown = Mathf.MoveTowards(shown, cracked ? 1.0f : 0.0f, delta / FadeSeconds);
            // The fade advances on every event, but drawing happens only on Repaint. Nothing is
            // built while the overlay is fully clear.
            if (shown <= 0.0f || Event.current.type != EventType.Repaint)
            {
                return;
            }

            Build();
            var oldColour = GUI.color;
            // This alpha multiplies the texture's own alpha. The colour is restored afterwards so
            // later GUI drawing is unaffected.
            GUI.color = new Color(1.0f, 1.0f, 1.0f, shown);
            GUI.DrawTexture(
                new Rect(0.0f, 0.0f, Screen.width, Screen.height), texture, ScaleMode.StretchToFill, true);
            GUI.color = oldColour;
        }

        /// <summary>Lazily rasterises the crack pattern into the texture.</summary>
        private static void Build()
        {
            if (texture)
            {
                return;
            }

            light = new float[Width * Height];
            dark = new float[Width * Height];
            // The fixed seed makes the pattern identical on every build. Every call draws from
            // this one stream in order, so reordering or adding draws changes the whole pattern.
            var random = new System.Random(791212);
            float Range(float low, float high) => low + ((float)random.NextDouble() * (high - low));

            // Two main impacts, the second smaller and lower right.
            Impact(
                random,
                new Vector2(
                    Width * Range(0.22f, 0.32f),
                    Height * Range(0.25f, 0.38f)),
                1.0f,
                Range);
            Impact(
                random,
                new Vector2(
                    Width * Range(0.66f, 0.78f),
                    Height * Range(0.58f, 0.74f)),
                0.75f,
                Range);

            // One spreading blot of darkness.
            Blot(
                new Vector2(
                    Width * Range(0.55f, 0.65f),
                    Height * Range(0.15f, 0.25f)),
                Range(70.0f, 110.0f),
                0.55f,
                dark);

            var pixels = new Color32[Width * Height];
            for (var i = 0; i < pixels.Length; i++)
            {
                // Example: lit 1 with no dark gives alpha 0.85 and shade 225. Lit 0.5 with dark
                // 0.55 gives alpha 0.975, whiteness ≈ 0.44 and shade ≈ 103.
                var lit = Mathf.Clamp01(light[i]);
                var dimmed = Mathf.Clamp01(dark[i]);
                var alpha = Mathf.Clamp01((lit * 0.85f) + dimmed);

                // White glass edges over near-black crack cores: where both
                // layers are strong the dark wins, so every edge has a shadow.
                var whiteness = alpha > 0.0f ? Mathf.Clamp01((lit * 0.85f) / alpha) : 0.0f;
                var shade = (byte)Mathf.Lerp(8.0f, 225.0f, whiteness);
                pixels[i] = new Color32(
                    shade,
                    shade,
                    (byte)Mathf.Min(255, shade + 6),
                    (byte)(alpha * 255.0f));
            }

            // HideAndDontSave keeps the texture across scene loads. Clamp stops bilinear sampling
            // from bleeding one border onto the opposite one.
            texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            // No mipmaps are made. The CPU copy is dropped, so the pixels cannot be read or
            // rewritten after this.
            texture.Apply(false, true);
            // Each layer holds 921,600 floats (about 3.7 MB). They are freed here because Build
            // returns early once the texture exists.
            dark = null;
            light = null;
        }

        /// <summary>
        /// One impact: a bright core, a rank of jittered rays racing outward,
        /// and rings joining the rays at a few radii.
        /// </summary>
        /// <param name="random">The build's random stream.</param>
        /// <param name="center">The impact point, in texture pixels.</param>
        /// <param name="size">Scales the reach of the rays and rings.</param>
        /// <param name="Range">Jittered-range helper for the build's stream.</param>
        private static void Impact(System.Random random, Vector2 center, float size, Func<float, float, float> Range)
        {
            Blot(center, 55.0f * size, 0.6f, light);
            Blot(center, 22.0f * size, 0.5f, light);

            // Next excludes its upper bound, so there are 9 to 13 rays.
            var rays = random.Next(9, 14);
            var rayAngles = new List<List<Vector2>>();
            var baseAngle = Range(0.0f, Mathf.PI * 2.0f);
            for (var i = 0; i < rays; i++)
            {
                // Rays are spaced evenly with ±0.2 rad of jitter; for example, 12 rays sit about
                // 0.52 rad apart.
                var angle = baseAngle + ((i * Mathf.PI * 2.0f) / rays) + Range(
                    -0.2f, 0.2f);
                var ray = new List<Vector2> { center };
                var previous = center;
                // At size 1 a ray runs 220 to 620 px, which is 14 to 39 steps of 16 px.
                var remaining = Range(
                    220.0f, 620.0f) * size;
                const float Step = 16.0f;
                var walked = 0.0f;
                while (walked < remaining)
                {
                    // Each step turns by up to ±0.18 rad, so rays wander instead of running
                    // straight.
                    angle += Range(-0.18f, 0.18f);
                    var point = previous + (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Step);
                    // The line width tapers from 2.4 px at the root to 0.9 px at the tip.
                    Line(
                        previous,
                        point,
                        Mathf.Lerp(
                            2.4f,
                            0.9f,
                            walked / remaining),
                        light);
                    previous = point;
                    ray.Add(previous);
                    // Each step has a 5% chance of a branch. Branch length is 35% of the ray's
                    // full length, not of what is left of it.
                    if (random.NextDouble() < 0.05)
                    {
                        Branch(
                            random,
                            previous,
                            angle + Range(-0.9f, 0.9f),
                            remaining * 0.35f,
                            Range);
                    }

                    walked += Step;
                }

                rayAngles.Add(ray);
            }

            // Rings: connect neighbouring rays at a few distances by dog-legging
            // through a jittered midpoint, as a fractured pane runs.
            foreach (var radius in new[] { 40.0f, 95.0f, 170.0f })
            {
                // Taking (i + 1) modulo the count joins the last ray back to the first, closing
                // the ring.
                for (var i = 0; i < rayAngles.Count; i++)
                {
                    // Each end's radius varies by ±15%, so the rings are not circles.
                    var a = Along(rayAngles[i], radius * size * Range(
                        0.85f, 1.15f));
                    var b = Along(rayAngles[(i + 1) % rayAngles.Count], radius * size * Range(
                        0.85f, 1.15f));
                    // A ring link is skipped when either ray is too short to reach its radius, or
                    // at random one time in four.
                    if (a is null || b is null || random.NextDouble() < 0.25)
                    {
                        continue;
                    }

                    // The midpoint is moved by up to 8 px on each axis.
                    var mid = ((a.Value + b.Value) / 2.0f) + (RandomUnitVector(random) * 8.0f);
                    Line(a.Value, mid, 1.1f, light);
                    Line(mid, b.Value, 1.1f, light);
                }
            }
        }

        /// <summary>A random vector within the unit square, from the build's random stream.</summary>
        /// <param name="random">The build's random stream.</param>
        /// <returns>A vector with each component between -1 and 1.</returns>
        private static Vector2 RandomUnitVector(System.Random random)
        {
            return new Vector2(((float)random.NextDouble() * 2.0f) - 1.0f, ((float)random.NextDouble() * 2.0f) - 1.0f);
        }

        /// <summary>
        /// A short jittered side-branch off a ray, so the spokes read as a burst
        /// with fan breakage rather than a plain star.
        /// </summary>
        /// <param name="random">The build's random stream.</param>
        /// <param name="at">The branch root, in texture pixels.</param>
        /// <param name="angle">The branch's starting angle, in radians.</param>
        /// <param name="length">The branch's length, in texture pixels.</param>
        /// <param name="Range">Jittered-range helper for the build's stream.</param>
        private static void Branch(System.Random random, Vector2 at, float angle, float length, Func<float, float, float> Range)
        {
            const float Step = 14.0f;
            for (var walked = 0.0f; walked < length; walked += Step)
            {
                angle += Range(-0.25f, 0.25f);
                var point = at + (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Step);
                Line(at, point, 0.8f, light);
                at = point;
            }
        }

        /// <summary>
        /// The interpolated point <paramref name="distance"/> along a polyline,
        /// or null when the polyline is shorter than that.
        /// </summary>
        /// <param name="ray">The polyline, in texture pixels.</param>
        /// <param name="distance">How far along, in texture pixels.</param>
        /// <returns>The point, or null when off the end.</returns>
        private static Vector2? Along(List<Vector2> ray, float distance)
        {
            var walked = 0.0f;
            for (var i = 1; i < ray.Count; i++)
            {
                var segment = Vector2.Distance(ray[i - 1], ray[i]);
                if (walked + segment >= distance)
                {
                    return Vector2.Lerp(ray[i - 1], ray[i], (distance - walked) / segment);
                }

                walked += segment;
            }

            // Null is returned when the polyline is shorter than the distance, and also for a
            // single-point polyline.
            return null;
        }

        /// <summary>
        /// Stamps a soft blot into a layer, keeping the maximum against what is
        /// already there so blots and cracks never average out.
        /// </summary>
        /// <param name="center">The blot's centre, in texture pixels.</param>
        /// <param name="radius">The blot's radius, in texture pixels.</param>
        /// <param name="strength">The blot's centre brightness, 0 to 1.</param>
        /// <param name="layer">The layer to stamp into.</param>
        private static void Blot(Vector2 center, float radius, float strength, float[] layer)
        {
            // The box is clamped to the texture, so a blot near an edge is cut off there rather
            // than indexing outside the array.
            var left = Mathf.Max(0, (int)(center.x - radius));
            var right = Mathf.Min(Width - 1, (int)(center.x + radius));
            var bottom = Mathf.Max(0, (int)(center.y - radius));
            var top = Mathf.Min(Height - 1, (int)(center.y + radius));
            for (var y = bottom; y <= top; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    var distance = Vector2.Distance(new Vector2(x, y), center) / radius;
                    if (distance >= 1.0f)
                    {
                        continue;
                    }

                    // The falloff is quadratic: halfway out, a blot has 75% of its strength.
                    var value = strength * (1.0f - (distance * distance));
                    var index = (y * Width) + x;
                    if (value > layer[index])
                    {
                        layer[index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Stamps an anti-aliased line into a layer: a distance-from-segment
        /// falloff around the core, keeping the maximum across overlapping
        /// lines so crossings stay sharp.
        /// </summary>
        /// <param name="a">The first end point, in texture pixels.</param>
        /// <param name="b">The second end point, in texture pixels.</param>
        /// <param name="thickness">The line's core width, in pixels.</param>
        /// <param name="layer">The layer to stamp into.</param>
        private static void Line(Vector2 a, Vector2 b, float thickness, float[] layer)
        {
            // The pad covers the falloff, which reaches thickness + 0.5 px from the core.
            var pad = thickness + 1.0f;
            var left = Mathf.Max(0, (int)(Mathf.Min(a.x, b.x) - pad));
            var right = Mathf.Min(Width - 1, (int)(Mathf.Max(a.x, b.x) + pad));
            var bottom = Mathf.Max(0, (int)(Mathf.Min(a.y, b.y) - pad));
            var top = Mathf.Min(Height - 1, (int)(Mathf.Max(a.y, b.y) + pad));
            var segment = b - a;
            var lengthSquared = segment.sqrMagnitude;
            for (var y = bottom; y <= top; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    // Each pixel is sampled at its centre.
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    // A zero-length segment measures plain distance to a, so it stamps a round
                    // dot.
                    var along = lengthSquared > 0.0f
                        ? Mathf.Clamp01(Vector2.Dot(point - a, segment) / lengthSquared)
                        : 0.0f;
                    var distance = Vector2.Distance(point, a + (segment * along));
                    // Example: at thickness 2.4, coverage is full out to 1.9 px and reaches zero
                    // at 2.9 px.
                    var value = Mathf.Clamp01(thickness + 0.5f - distance);
                    var index = (y * Width) + x;
                    if (value > layer[index])
                    {
                        layer[index] = value;
                    }
                }
            }
        }
    }
}
