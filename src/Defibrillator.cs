using System;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone;

// Tuning and geometry of the drone defibrillator.
internal static class DefibRules { // durations in seconds
    internal const int Mode = 1;
    internal const int ReviveHealth = 20;
    internal const float BodyLift = 0.25f;

    // The paddles' mounting points and sizes (metres).
    internal const float LeftX = -0.2165f, RightX = 0.2335f, PadZ = 0.2105f;
    internal const float Width = 0.13f;
    internal const float Length = 0.19f;
    internal const float PostY = -0.25f;
    /// <summary>
    /// The paddle layers step down from the post a few millimetres each. For example, PlateY is
    /// -0.25 - 0.025 = -0.275.
    /// </summary>
    internal const float ShellY = PostY - 0.008f;
    internal const float BodyY = PostY - 0.017f;
    internal const float RimY = PostY - 0.022f;
    internal const float PlateY = PostY - 0.025f;
    internal const float BoltY = PostY - 0.027f;
    internal const float BoltSize = 0.085f;
    internal const float BoltSlim = 0.62f;
    internal const float BoltThickness = 0.0012f;
    internal const float Lowest = -0.2782f;
    internal const float GripOut = 0.074f;
    internal const float GripY = -0.262f;
    internal const float GripHalf = 0.06f;
    internal const float GripWidth = 0.019f;
    internal const float UnitX = 0.0085f;
    internal const float UnitY = -0.257f;
    internal const float UnitZ = 0.03f;
    internal const float UnitWidth = 0.10f;
    internal const float UnitHeight = 0.018f;
    internal const float UnitDepth = 0.07f;
    internal const float SocketOut = 0.056f;
    internal const int Segments = 5;
    internal const int CordTurns = 16;
    internal const int CordSteps = 12;
    internal const float CordRadius = 0.0055f;
    internal const float CordWire = 0.0016f;
    internal const float FlashSeconds = 0.4f;
    internal const float Red = 0.25f;
    internal const float Green = 0.85f;
    internal const float Blue = 1f;

    // Locked while firing in the defibrillator's mode at a target.
    internal static bool Locked(bool firing, int mode, ulong target) =>
        firing && mode == Mode && target != ulong.MaxValue;

    // Uses per moon, clamped to 0..10; 0 allows any number.
    static int usesPerMoon;
    /// <summary>
    /// The setter clamps: 15 becomes 10 and -3 becomes 0.
    /// </summary>
    internal static int UsesPerMoon { get => usesPerMoon; set => usesPerMoon = Math.Max(0, Math.Min(MaxUsesPerMoon, value)); }
    // Cost of a shock in points (25..100) of a charge.
    static int costPoints = DefaultCostPoints;
    internal static int CostPoints { get => costPoints; set => costPoints = Math.Max(MinCostPoints, Math.Min(MaxCostPoints, value)); }
    /// <summary>
    /// These check the same ranges without clamping.
    /// </summary>
    internal static bool ValidUses(int uses) => uses is >= 0 and <= MaxUsesPerMoon;
    internal static bool ValidCost(int points) => points is >= MinCostPoints and <= MaxCostPoints;
    internal const int MaxUsesPerMoon = 10;
    internal const int MinCostPoints = 25;
    internal const int MaxCostPoints = 100;
    internal const int DefaultCostPoints = 25;
    /// <summary>
    /// For example, 25 points gives 0.25 of a charge.
    /// </summary>
    internal static float Cost => costPoints / 100f;
    // A shock needs its share of the charge, never more than a full charge.
    internal static bool Affordable(float charge, int battery) =>
        !float.IsNaN(charge) && charge >= Math.Min(1f, BatteryRules.Share(Cost, battery));
    // 0 lets every shock through; otherwise the shocks a drone can still take, per moon
    internal static bool HasUses(int used) => usesPerMoon == 0 || used < usesPerMoon;
    /// <summary>
    /// Never negative, even when used is above a lowered limit.
    /// </summary>
    internal static int Left(int used) => Math.Max(0, usesPerMoon - used);
    // The drone's count extended to this shock (never above the maximum)
    internal static int Count(int used) => usesPerMoon == 0 ? used : Math.Min(MaxUsesPerMoon, used + 1);

    internal static float PadX(int side) => side < 0 ? LeftX : RightX;
    // How many of the five bars glow for a hold's progress, rounded up with a small tolerance
    internal static int Lit(float progress) =>
        !Rules.Finite(progress) || progress <= 0f ? 0 : Math.Min(Segments, (int)Math.Ceiling(progress / Rules.ReviveSeconds * Segments - 0.0001));
    internal static readonly float[] RecheckSeconds = { 0.5f, 2f, 5f };

    // The coiled cord from a paddle's grip to the push unit, as x, y, z triples.
    internal static float[] CordPath(int side) {
        // side is -1 for the left paddle and +1 for the right. The cord runs from the grip, offset
        // outward, to the unit's socket on the same side.
        float ax = PadX(side) + side * GripOut, ay = GripY, az = 0.1435f;
        float bx = UnitX + side * SocketOut, by = UnitY, bz = UnitZ;
        float dx = bx - ax, dy = by - ay, dz = bz - az;
        float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        dx /= length; dy /= length; dz /= length;
        // p is horizontal and at right angles to the cord. q completes the frame, so the coil
        // circles the cord's axis.
        float px = -dz, py = 0, pz = dx;
        float side2 = (float)Math.Sqrt(px * px + pz * pz);
        px /= side2; pz /= side2;
        float qx = py * dz - pz * dy, qy = pz * dx - px * dz, qz = px * dy - py * dx;
        // 16 turns × 12 steps = 192 segments, which gives 193 points and 579 floats.
        int n = CordTurns * CordSteps;
        float[] points = new float[(n + 1) * 3];
        for (int i = 0; i <= n; i++) {
            float t = (float)i / n;
            double r = t * CordTurns * 2 * Math.PI;
            // The coil radius grows from 0 at each end to full over the first and last eighth of
            // the length, so the cord meets the grip and the socket on its axis.
            float amp = CordRadius * Math.Min(1f, Math.Min(t * 8f, (1f - t) * 8f));
            float cx = (float)Math.Cos(r) * amp, cy = (float)Math.Sin(r) * amp;
            points[i * 3] = ax + dx * length * t + px * cx + qx * cy;
            points[i * 3 + 1] = ay + dy * length * t + py * cx + qy * cy;
            points[i * 3 + 2] = az + dz * length * t + pz * cx + qz * cy;
        }
        return points;
    }
}

// Item use is blocked while the storage or dock screens are open, and for the drone item itself.
[HarmonyPatch(typeof(GrabbableObject), "UseItemOnClient")]
internal static class DeployPatch {
    [HarmonyPrefix]
    static bool Prefix(GrabbableObject __instance, bool buttonDown) {
        // Returning false skips the game's UseItemOnClient. An object with a DroneMarker is the
        // drone item.
        return !Plugin.Instance.Storage.Active && !Plugin.Instance.DockUI.Active && !__instance.GetComponent<DroneMarker>();
    }
}
