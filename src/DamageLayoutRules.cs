using System;

namespace UtilityDrone
{
    /// <summary>Checks on the damage marks a layout file places on the drone's hull.</summary>
    internal static class DamageLayoutRules
    {
        /// <summary>
        /// This is the same string as Resource, so renaming one breaks the match between them.
        /// </summary>
        internal const string FileName = "UtilityDrone.damage-layout.json";
        internal const string Resource = "UtilityDrone.damage-layout.json";

        /// <summary>The mark kinds a layout may use.</summary>
        internal static readonly string[] Kinds = { "scorch", "scratch", "gouge", "hole", "pellets", "crack", "breach" };

        /// <summary>The range each kind's `size` must fall in; an unknown kind gets none.</summary>
        internal static (float Low, float High) SizeOf(string kind) =>
            kind switch
            {
                "scorch" => (0.01f, 0.15f),
                "scratch" => (0.01f, 0.3f),
                "gouge" => (0.03f, 0.4f),
                "hole" => (0.003f, 0.05f),
                "pellets" => (0.01f, 0.1f),
                "crack" => (0.02f, 0.3f),
                "breach" => (0.02f, 0.09f),
                _ => (0f, 0f)
            };

        /// <summary>How often the layout file is checked again.</summary>
        internal const float PollSeconds = 2f,

        /// <summary>How far from the hull's centre a mark may sit, on each axis.</summary>
        Reach = 2f,

        MaxFromHull = 0.06f;

        /// <summary>The most marks a layout keeps.</summary>
        internal const int MaxMarks = 600;

        /// <summary>Whether a point is finite and within <see cref="Reach"/> on every axis.</summary>
        internal static bool ValidPoint(float x, float y, float z) =>
            Rules.Finite(x)
            && Rules.Finite(y)
            && Rules.Finite(z)
            && Math.Abs(x) <= Reach
            && Math.Abs(y) <= Reach
            && Math.Abs(z) <= Reach;

        /// <summary>
        /// Whether one mark is sound: a known kind, a tier from 1 to 3, a point
        /// in reach, a finite spin, and a finite size inside its kind's range.
        /// </summary>
        internal static bool Valid(string kind, int tier, float x, float y, float z, float size, float spin) =>
            kind != null
            && Array.IndexOf(Kinds, kind) >= 0
            && tier >= HealthRules.Scratched
            && tier <= HealthRules.Critical
            && ValidPoint(x, y, z)
            && Rules.Finite(spin)
            && SizeOf(kind) is var size_bounds
            && Rules.Finite(size)
            && size >= size_bounds.Low
            && size <= size_bounds.High;
    }
}
